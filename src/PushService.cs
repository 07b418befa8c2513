using System;
using System.Configuration;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Bis.Core;
using System.Net.Http;
using System.Collections.Generic;
using BisBase.Core;
using System.Threading;


namespace BisClientProxyWcfServer
{
    /// <summary>
    /// This class will handle all the push service related functionalities in BIS client proxy
    /// </summary>
    public class PushService
    {
        #region private variables

        /// <summary>
        /// Connection timeout.
        /// </summary>
        private static readonly int connectionTimeout = 30;

        /// <summary>
        /// Holds the hub connect instance.
        /// </summary>
        private static HubConnection ServiceConnection;

        /// <summary>
        /// Bearer token.
        /// </summary>
        private static string token;

        /// <summary>
        /// String varabile to hold Push service url.
        /// </summary>
        private static string pushServiceurl;

        /// <summary>
        /// App conf key for push service url.
        /// </summary>
        private const string APP_CONF_PUSHSERVICEURL = "PushServiceURL";

        /// <summary>
        /// Key for IsInternalClient header.
        /// </summary>
        private const string Key_IsInternalClient = "IsInternalClient";

        /// <summary>
        /// Key for isReconnect header.
        /// </summary>
        private const string Key_IsReconnect = "IsReconnect";

        /// <summary>
        /// Event name when client remove signalR connection or close the application. 
        /// </summary>
        private const string Event_OnClientDisconnected = "OnClientDisconnected";

        /// <summary>
        /// Event name to notify inactive session.
        /// </summary>
        private const string Event_OnCheckForInActiveSession = "OnCheckForInActiveSession";

        /// <summary>
        /// Integer variable to hold the token expiration time in seconds
        /// </summary>
        private static int tokenExpirationTime = 0;

        /// <summary>
        /// Lock object for the variable tokenExpirationTime
        /// </summary>
        private static readonly object tokenExpirationTimeLock = new object();

        /// <summary>
        ///  Signalr event AlarmChange
        /// </summary>
        private const string Event_AlarmStateChange = "AlarmStateChange";

        /// <summary>
        /// Bis disconnect event name
        /// </summary>
        private const string Event_LogOffOnBisDisconnected = "LogOffOnBisDisconnected";

        /// <summary>
        /// WCF shutdown event name
        /// </summary>
        private const string Event_LogOffOnWCFShutdown = "LogOffOnWCFShutdown";

        /// <summary>
        /// Alarm message acknowledge confirmed
        /// </summary>
        private const string Event_AlarmAcceptConfirmed = "AlarmMessageAcceptConfirmed";

        /// <summary>
        /// Alarm message delete confirmed
        /// </summary>
        private const string Event_AlarmDeleteConfirmed = "AlarmMessageDeleteConfirmed";

        /// <summary>
        /// Nullable integer to the expiration threshold, below which the token will be renewed to reestablish the REALTIME communication
        /// </summary>
        private static Nullable<int> expirationThreshold = null;

        /// <summary>
        /// App conf key for id service url.
        /// </summary>
        private const string APP_CONF_IDSERVICEURL = "IdServiceURL";

        /// <summary>
        /// App conf key for RTS espiration threshold.
        /// </summary>
        private const string APP_CONF_RTS_EXPIRATION_THRESHOLD = "RTSExpirationThreshold";

        /// <summary>
        /// Idserver conf key for grant_type
        /// </summary>
        private const string IDS_CONF_KEY_GRANT_TYPE = "grant_type";

        /// <summary>
        /// Idserver conf key for scope
        /// </summary>
        private const string IDS_CONF_KEY_Scope = "scope";

        /// <summary>
        /// Idserver conf key for host
        /// </summary>
        private const string IDS_CONF_KEY_HOST = "Host";

        /// <summary>
        /// Idserver conf key for client_id
        /// </summary>
        private const string IDS_CONF_KEY_CLIENT_ID = "client_id";

        /// <summary>
        /// Idserver conf key for client_secret
        /// </summary>
        private const string IDS_CONF_KEY_CLIENT_SECRET = "client_secret";

        /// <summary>
        /// Json response token access_token
        /// </summary>
        private const string JSON_RESPONSE_TOKEN = "access_token";
        #endregion

        /// <summary>
        /// Semaphore care to make sure reconnection activity are not in parallel
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        #region public properties
        /// <summary>
        /// Indicates the wcf is in shutdown state or not
        /// </summary>
        public static bool IsShutdown { get; set; } = false;

        #endregion public properties

        #region public methods

        /// <summary>
        /// Connect SignalR hub.
        /// </summary>
        public static async Task ConnectHub(bool isReconnect)
        {
            // Connects with a freshly fetched token every time and replaces any existing
            // connection. Exceptions are logged and swallowed, so callers see a failure only
            // through ServiceConnection and its State.
            try
            {
                pushServiceurl = ConfigurationManager.AppSettings[APP_CONF_PUSHSERVICEURL].ToString().GetFormattedUrl();

                // AssignToken leaves the token unchanged when it fails. Reconnect paths clear the
                // token first, so a failed fetch skips connecting instead of reusing an old token.
                await AssignToken();

                if (token != null && token != string.Empty)
                {
                    BisLogger.Instance.WriteNormal("SC Connecting RealTimeService... {0}", pushServiceurl);

                    if (ServiceConnection != null)
                    {
                        // the replaced connection is stopped without reconnecting
                        ServiceConnection.Closed -= ServiceConnection_Closed;
                        await ServiceConnection.DisposeAsync();
                    }

                    ServiceConnection = new HubConnectionBuilder()
                         .WithUrl(pushServiceurl, options =>
                         {
                             // The lambda reads the static token field each time it is invoked, so
                             // it returns whatever token is current at that moment.
                             options.AccessTokenProvider = () => Task.FromResult(token);
                             options.Headers.Add(Key_IsInternalClient, "true");
                             // The header value is fixed when the connection is built and tells
                             // the hub whether this is a first connect or a reconnect.
                             options.Headers.Add(Key_IsReconnect, isReconnect.ToString());
                         })
                         .Build();

                    // Removing before adding keeps exactly one Closed handler. Removing a handler
                    // that was never added has no effect.
                    ServiceConnection.Closed -= ServiceConnection_Closed;
                    ServiceConnection.Closed += ServiceConnection_Closed;

                    ServiceConnection.On<string>(Event_OnClientDisconnected, ClientProxyService.LogOffInactiveSession);
                    // Local web client sessions missing from the hub's active list are logged off.
                    ServiceConnection.On<List<string>>(Event_OnCheckForInActiveSession, activeSessions =>
                        ClientProxyService.GetWebClientSession().FindAll(session => !activeSessions.Contains(session)).ForEach(ClientProxyService.LogOffInactiveSession));

                    // If the server sends nothing for 30 seconds, the connection closes, which
                    // raises Closed and starts a reconnect.
                    ServiceConnection.ServerTimeout = new TimeSpan(0, 0, connectionTimeout);

                    BisLogger.Instance.WriteNormal("SC RealTimeService connection initialized");

                    // If StartAsync throws, ServiceConnection stays set to the new instance in a
                    // disconnected state, so the next CheckAndReconnect retries.
                    await ServiceConnection.StartAsync();    

                    BisLogger.Instance.WriteNormal("SC RealTimeService connection status: {0}", ServiceConnection.State.ToString());
                }
            }
            catch (Exception e)
            {
                BisLogger.Instance.WriteError("SC RealTimeService connection error: " + e.Message);
            }
        }

        /// <summary>
        /// Logs the information about the closing of the connection and handles the reconnection process.
        /// </summary>
        /// <param name="arg">The exception, if any, that caused the closure.</param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        private static async Task ServiceConnection_Closed(Exception arg)
        {
            // Runs on every close of the current connection, including a server timeout, and
            // reconnects through the semaphore.
            BisLogger.Instance.WriteError(string.Format("SC RealTimeService connection closed: "));

            await CheckAndReconnect();
        }

        /// <summary>
        /// Checks the connection state and reconnects if needed.
        /// </summary>
        /// <remarks>
        /// This method is responsible for reconnecting RealTimeService when connection is lost or closed.
        /// </remarks>
        private static async Task CheckAndReconnect(bool IsCallAwait = true)
        {
            // Reconnects only when there is no connection or it is Disconnected. Connecting,
            // Reconnecting and Connected are left alone.
            if (ServiceConnection == null ||
                (ServiceConnection != null && ServiceConnection.State == HubConnectionState.Disconnected))
            {
                // SemaphoreSlim is not reentrant, so a caller that already holds the semaphore
                // must pass false here, or it waits forever.
                if (IsCallAwait)
                {
                    await semaphore.WaitAsync();

                    try
                    {
                        // Double-check after acquiring the semaphore  
                        if (ServiceConnection == null ||
                            (ServiceConnection != null && ServiceConnection.State == HubConnectionState.Disconnected))
                        {
                            BisLogger.Instance.WriteNormal("SC Trying to reconnect RealTimeService... {0}", pushServiceurl);

                            // Clearing the token means that a failed token fetch leaves it empty,
                            // and ConnectHub then skips connecting.
                            token = string.Empty;

                            await ConnectHub(true);
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
                else
                {
                    BisLogger.Instance.WriteNormal("SC Trying to reconnect RealTimeService... {0}", pushServiceurl);

                    token = string.Empty;

                    await ConnectHub(true);
                }
            }
        }

        /// <summary>
        /// Checks the expiration and decide what to do 
        /// </summary>
        /// <param name="interval">Time interval(in seconds)</param>
        public static async Task CheckExpirationAndReconnect(int interval)
        {
            // tokenExpirationTime counts down by the interval on each call. Once it falls below
            // the threshold, a new connection with a new token is made even if the current one is
            // still connected.
            lock (tokenExpirationTimeLock)
            {
                // The token expiration will be decremented by the interval(in seconds) every time keep alive succeeds
                tokenExpirationTime -= interval;
            }

            if (expirationThreshold == null)
            {
                // Read once and cached. A missing setting gives 0. A non-numeric value throws and
                // is read again on the next call, because the field stays null.
                expirationThreshold = Convert.ToInt32(ConfigurationManager.AppSettings[APP_CONF_RTS_EXPIRATION_THRESHOLD]);
            }

            // Example: expiry 3600, interval 60, threshold 300. The 55th call leaves 300, which
            // does not renew; the 56th leaves 240 and renews.
            if (tokenExpirationTime < expirationThreshold)
            {
                // If the token expiration is below the configured expiration threshold,
                // renew the token by reestablishing the RTS connection
                BisLogger.Instance.WriteNormal("SC Renewing RealTimeService connection");

                await semaphore.WaitAsync();

                try
                {
                    // ConnectHub replaces the connection whatever its state, disposing the old one
                    // first.
                    await ConnectHub(true);
                }
                finally
                {
                    semaphore.Release();
                }
            }
            else
            {
                await CheckAndReconnect(true);
            }
        }

        /// <summary>
        /// Assign access token.
        /// </summary>
        private static async Task AssignToken()
        {
            using HttpClient client = new HttpClient();

            // Requests a client-credentials token from the Id service. On success it sets the
            // token and resets tokenExpirationTime. On any failure it logs, leaves both unchanged
            // and throws nothing.
            HttpResponseMessage response = null;

            try
            {
                string IdServiceurl = ConfigurationManager.AppSettings[APP_CONF_IDSERVICEURL].ToString().GetFormattedUrl();

                BisLogger.Instance.WriteNormal("SC Connecting Id service... {0}", IdServiceurl);

                using HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(IdServiceurl)
                };

                var collection = new List<KeyValuePair<string, string>>();

                collection.Add(new KeyValuePair<string, string>(IDS_CONF_KEY_GRANT_TYPE, "client_credentials"));
                collection.Add(new KeyValuePair<string, string>(IDS_CONF_KEY_Scope, "BISOperators"));
                collection.Add(new KeyValuePair<string, string>(IDS_CONF_KEY_HOST, "localhost"));
                collection.Add(new KeyValuePair<string, string>(IDS_CONF_KEY_CLIENT_ID, "<client-id>"));
                collection.Add(new KeyValuePair<string, string>(IDS_CONF_KEY_CLIENT_SECRET, "<client-secret>"));

                client.Timeout = new TimeSpan(0, 0, connectionTimeout);

                request.Content = new FormUrlEncodedContent(collection);

                response = await client.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = JObject.Parse(await response.Content.ReadAsStringAsync());

                    // A missing access_token throws here. The catch below handles it and leaves
                    // the old token in place.
                    token = jsonResponse[JSON_RESPONSE_TOKEN].ToString();

                    lock (tokenExpirationTimeLock)
                    {
                        // A missing "absolute_token_expires_in" gives 0, so the next expiration
                        // check renews at once for any non-negative threshold.
                        tokenExpirationTime = Convert.ToInt32(jsonResponse["absolute_token_expires_in"]);
                    }

                    BisLogger.Instance.WriteNormal("SC Received token from Id service with status code: {0}", response.StatusCode.ToString());
                }
                else
                {
                    BisLogger.Instance.WriteError("SC Id service connection not success, status code: {0}", response.StatusCode.ToString());
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Id service connection error: {0} ";

                string error = string.Empty;

                // After a failed status the status code is logged. Otherwise the exception message
                // is logged.
                if (response != null && !response.IsSuccessStatusCode)
                {
                    error = response.StatusCode.ToString();
                }
                else
                {
                    error = e.Message;
                }

                BisLogger.Instance.WriteError(errorMessage, error);
            }
            finally
            {
                response?.Dispose();
            }
        }

        /// <summary>
        /// Send alarm state change to hub on hub connection.
        /// </summary>
        public static async Task SendAlarmStateChangeToHub(AlarmMessageDetail alarmMessageDetail)
        {
            // Best effort: failures are logged, not thrown, and the alarm is not queued for a
            // later retry.
            try
            {
                await CheckAndReconnect(true);

                if (ServiceConnection.State == HubConnectionState.Connected)
                {
                    await ServiceConnection.InvokeAsync(Event_AlarmStateChange, alarmMessageDetail);

                    WcfTracer.Instance.Trace("SC Alarm sent to RealTimeService for smart client session:{0}", alarmMessageDetail.SessionId);
                }
                else
                {
                    BisLogger.Instance.WriteNormal("SC Alarm sending to smart client session:{0} failed, RealTimeService is not connected", alarmMessageDetail.SessionId);
                }
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteError("SC SendAlarmStateChangeToHub error: " + ex.Message);
            }
        }

        /// <summary>
        /// This method is used to return valid IDS token
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GetToken()
        {
            // Returns the cached token without checking its expiry and fetches one only when it is
            // empty. The result can still be null or empty after a failed fetch.
            if (string.IsNullOrEmpty(token))
            {
                await AssignToken();
            }

            return token;
        }

        /// <summary>
        /// AlarmMessageAcceptConfirmedToHub
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="identifier"></param>
        /// <param name="accepted"></param>
        /// <returns></returns>
        public static async Task AlarmMessageAcceptConfirmedToHub(string SessionId, uint identifier, bool accepted)
        {
            // This method has no try/catch, so exceptions from InvokeAsync reach the caller.
            await CheckAndReconnect();

            if (ServiceConnection != null && ServiceConnection.State == HubConnectionState.Connected)
            {
                // Arguments are passed by position and must match the parameter order of the hub
                // method.
                await ServiceConnection.InvokeAsync(Event_AlarmAcceptConfirmed, SessionId, identifier, accepted);

                WcfTracer.Instance.Trace(string.Format("SC Alarm message aceept confirmed for session: {0} identifier: {1} confirmed: {2}", SessionId, identifier.ToString(), accepted));
            }
            else
            {
                BisLogger.Instance.WriteNormal(string.Format("SC Failed to send Alarm message aceept confirmed for session: {0} identifier: {1} confirmed: {2}", SessionId, identifier.ToString(), accepted));
            }
        }

        /// <summary>
        /// AlarmMessageDeleteConfirmedToHub
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="transactionId"></param>
        /// <param name="nonDeleted"></param>
        /// <returns></returns>
        public static async Task AlarmMessageDeleteConfirmedToHub(string SessionId, uint transactionId, string nonDeleted)
        {
            // This method has no try/catch, so exceptions from InvokeAsync reach the caller.
            await CheckAndReconnect();

            if (ServiceConnection != null && ServiceConnection.State == HubConnectionState.Connected)
            {
                // Arguments are passed by position and must match the parameter order of the hub
                // method.
                await ServiceConnection.InvokeAsync(Event_AlarmDeleteConfirmed, SessionId, transactionId, nonDeleted);

                WcfTracer.Instance.Trace("SC Alarm message delete confirmed for session: " + SessionId + " transactionId: " + transactionId.ToString() + " nonDeleted: " + nonDeleted);
            }
            else
            {
                BisLogger.Instance.WriteNormal("SC Failed to send Alarm message delete confirmed for session: " + SessionId + " identifier: " + transactionId.ToString() + " nonDeleted: " + nonDeleted);
            }
        }

        /// <summary>
        /// SendLogOffOnBisDisconnectedToHub
        /// </summary>
        /// <param name="Sessionid"></param>
        /// <returns></returns>
        public static async Task SendLogOffOnBisDisconnectedToHub(string Sessionid)
        {
            try
            {
                await CheckAndReconnect();

                if (ServiceConnection.State == HubConnectionState.Connected)
                {
                    await ServiceConnection.InvokeAsync(Event_LogOffOnBisDisconnected, Sessionid);

                    WcfTracer.Instance.Trace("SC LogOff On Bis Disconnected sent to RealTimeService");
                }
                else
                {
                    BisLogger.Instance.WriteNormal("SC LogOff On Bis Disconnected not sent to RealTimeService");
                }
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteError("SC SendLogOffOnBisDisconnectedToHub error: " + ex.Message);
            }
        }

        /// <summary>
        /// Call during Wcf Shutdown
        /// </summary>
        /// <returns></returns>
        public static async Task SendLogOffOnWCFShutdownToHub()
        {
            // Reconnects first so the logoff can still reach the hub if the connection dropped
            // before shutdown. Failures are only logged.
            try
            {
                await CheckAndReconnect();

                if (ServiceConnection != null && ServiceConnection.State == HubConnectionState.Connected)
                {
                    // The hub event takes no arguments.
                    await ServiceConnection.InvokeAsync(Event_LogOffOnWCFShutdown);

                    WcfTracer.Instance.Trace("SC LogOff On WCF Shutdown sent to RealTimeService");
                }
                else
                {
                    BisLogger.Instance.WriteNormal("SC LogOff On WCF Shutdown not sent to RealTimeService");
                }
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteError("SC SendLogOffOnWCFShutdownToHub error: " + ex.Message);
            }
        }

        #endregion public methods
    }
}
