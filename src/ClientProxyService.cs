/*
 * Exposes a per-session WCF service through which remote clients, including web clients flagged by
 * a message header, log on to the BIS back end and then query detectors, run commands, save and
 * fetch files and manage push notifications. Each logged-on session has a WcfClientConnection held
 * in one static list keyed by session id and guarded by a lock. Almost every operation first looks
 * up the caller's entry and then forwards to that entry's ClientProxy. A logon call must come
 * first to create the entry, and logoff, channel close, BIS disconnection or expiry remove it and
 * shut it down. Web-client entries carry an expiry counter that static methods count down, warn
 * about by push notification and finally log off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using BisBase.Core;
using BisClientProxyImpl;
using BisClientProxyWcfContracts;
using BisClientProxyFactory;
using Bis.Core;
using System.Net;
using BisClientProxyInterfaces.Authentication;
using System.Collections.Concurrent;
using System.Configuration;
using BisClientProxyWcfServer.PushNotification;

namespace BisClientProxyWcfServer
{
    /// <summary>
    /// Each client session gets its own instance, so _SessionId, _ClientComputer and _VAPIDKey
    /// belong to one session. Reentrant concurrency lets other calls on the same instance run while
    /// a call waits on an outgoing callback. Anything shared between sessions goes through the
    /// static _Connections list.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ClientProxyService : IClientProxyContracts
    {
        /// <summary>
        /// Key of this session's entry in _Connections. The constructor sets it from the WCF
        /// session, and SetSessionId can point it at another entry that is already registered.
        /// </summary>
        private string _SessionId;
        /// <summary>
        /// Push key cached per instance, filled either by SetVAPIDKey or on first use by
        /// GetVAPIDKey.
        /// </summary>
        private string _VAPIDKey;

        /// <summary>
        /// Message of the exception that SetSessionId and UpdateSessionInfo throw when a session id
        /// has no entry in the list.
        /// </summary>
        private const string UNKNOWN_SESSION = "UNKNOWN_SESSION";
        /// <summary>
        /// Subfolder of the installation path that GetFile uses for every path outside the logbook
        /// reference folder.
        /// </summary>
        private const string RUNTIME_CONFIG = "Runtime_Config";
        /// <summary>
        /// Loopback address that GetLocalIPIfLocal returns for any client address belonging to this
        /// machine.
        /// </summary>
        private const string LOCAL_IP_ADDR = "127.0.0.1";
        /// <summary>
        /// FaultCode attached to the faults that the query methods raise for unknown sessions or
        /// bad input.
        /// </summary>
        private const string BAD_REQUEST = "400";

        /// <summary>
        /// Shared by all instances and threads, so every read or write is wrapped in a lock on the
        /// list itself. Keys are session ids, and a second Add for an id already present throws,
        /// which is why SynchronLogon looks the id up before creating a connection.
        /// </summary>
        private static SortedList<string, WcfClientConnection> _Connections = new SortedList<string, WcfClientConnection>();
        /// <summary>
        /// Client name used in traces: the name or address passed to a logon call, with the part of
        /// the session id after '=' appended in brackets.
        /// </summary>
        private string _ClientComputer;

        /// <summary>
        /// Points this instance at an existing entry. The UNKNOWN_SESSION exception is thrown after
        /// the try block, so the catch, which only logs, cannot swallow it. An exception during
        /// lookup is only logged and leaves _SessionId unchanged without throwing.
        /// </summary>
        public void SetSessionId(string sessionId)
        {
            bool bReturnUnknownSession = false;
            try
            {
                if (null != GetConnectionBySessionId(sessionId))
                {
                    _SessionId = sessionId;
                }
                else
                {
                    bReturnUnknownSession = true;
                }
            }
            catch (Exception ex)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(ex.ToString());
            }

            if (bReturnUnknownSession)
            {
                // Logged before throwing, so the refused id appears in the log even though the
                // exception text holds only UNKNOWN_SESSION.
                BisLogger.Instance.WriteNormal("SC " + UNKNOWN_SESSION + " error for session id: " + sessionId + " ");
                // error
                throw new Exception(UNKNOWN_SESSION);
            }
        }

        /// <summary>
        /// Overwrites the cached key without any check. An empty value makes the next GetVAPIDKey
        /// call fetch a fresh key.
        /// </summary>
        public void SetVAPIDKey(string vapidkey)
        {
            _VAPIDKey = vapidkey;
        }

        /// <summary>
        /// OperationContext.Current is null outside a service call. In that case _SessionId stays
        /// null and no channel events are hooked, so OnClientClosed and OnClientClosing have
        /// nothing to act on.
        /// </summary>
        public ClientProxyService()
        {
            BisLogger.Instance.WriteNormal("new BisClientProxyWcfServer !");
            if (OperationContext.Current != null)
            {
                _SessionId = OperationContext.Current.SessionId;
                Bis.Core.BisLogger.Instance.WriteNormal("Sessionid: {0}", _SessionId);
                WcfTracer.Instance.Trace("**** New connection: {0} !", _SessionId);
                // Closing fires before Closed. OnClientClosing only flags the connection, and
                // OnClientClosed does the back-end logoff and the removal.
                OperationContext.Current.Channel.Closed += OnClientClosed;
                OperationContext.Current.Channel.Closing += OnClientClosing;
            }
            else
            {
                Bis.Core.BisLogger.Instance.WriteNormal("No connection !");
            }
        }

        /// <summary>
        /// Removes by _SessionId, so it affects whichever entry this instance currently points at.
        /// Removing a key that is missing does nothing.
        /// </summary>
        private void RemoveCurrentConnection()
        {
            lock (_Connections)
            {
                _Connections.Remove(_SessionId);
            }
        }

        /// <summary>
        /// Only non-web connections are torn down when their channel closes. Web-client entries
        /// stay in the list for Logoff, LogOffInactiveSession or the expiry pass. The order is
        /// back-end logoff, then Shutdown, then removal from the shared list.
        /// </summary>
        private void OnClientClosed(object sender, EventArgs e)
        {
            if (_SessionId != null)
            {
                WcfClientConnection connectionToClose = GetCurrentConnection();
                // Shut down connection if not web client
                if (connectionToClose != null && !connectionToClose.IsWebClient)
                {
                    Bis.Core.BisLogger.Instance.WriteNormal("OnClientClosed: {0}", _SessionId);
                    WcfTracer.Instance.TraceWithComputer(_ClientComputer, "**** Connection closed !");
                    LogoffConnection(connectionToClose);
                    connectionToClose.Shutdown();

                    RemoveCurrentConnection();
                }
            }
        }

        /// <summary>
        /// Only sets Closing and traces for non-web connections. Nothing is removed here; removal
        /// waits for OnClientClosed.
        /// </summary>
        private void OnClientClosing(object sender, EventArgs e)
        {
            if (_SessionId != null)
            {
                WcfClientConnection connection = GetCurrentConnection();
                if (connection != null && !connection.IsWebClient)
                {
                    connection.Closing = true;
                    Bis.Core.BisLogger.Instance.WriteNormal("OnClientClosing: {0}", _SessionId);
                    WcfTracer.Instance.TraceWithComputer(_ClientComputer, "**** Connection closing !");
                }
            }
        }

        /// <summary>
        /// Public static lookup for any session id. It returns null when the id is unknown and
        /// behaves like the private GetConnectionBySessionId.
        /// </summary>
        public static WcfClientConnection GetSessionIdConnection(string sessionId)
        {
            WcfClientConnection sessionConnection = null;
            lock (_Connections)
            {
                _Connections.TryGetValue(sessionId, out sessionConnection);
            }
            return sessionConnection;
        }

        /// <summary>
        /// Looks up the entry for this instance's _SessionId. It returns null before a logon has
        /// created the entry or after the entry was removed. SortedList.TryGetValue throws
        /// ArgumentNullException for a null key, so callers with a null _SessionId get an
        /// exception.
        /// </summary>
        private WcfClientConnection GetCurrentConnection()
        {
            WcfClientConnection currentConnection = null;
            lock (_Connections)
            {
                _Connections.TryGetValue(_SessionId, out currentConnection);
            }
            return currentConnection;
        }

        /// <summary>
        /// Static lookup used by the static logoff and expiry paths, which have no instance
        /// _SessionId. An unknown id gives null.
        /// </summary>
        private static WcfClientConnection GetConnectionBySessionId(string sessionId)
        {
            WcfClientConnection connection = null;
            lock (_Connections)
            {
                _Connections.TryGetValue(sessionId, out connection);
            }
            return connection;
        }

        /// <summary>
        /// SortedList keys must be unique, so this throws ArgumentException if the id is already
        /// registered.
        /// </summary>
        private static void AddConnection(string Sessionid, WcfClientConnection connectionToAdd)
        {
            lock (_Connections)
            {
                _Connections.Add(Sessionid, connectionToAdd);
            }
        }

        /// <summary>
        /// Counts down the remaining lifetime of every web-client entry by the given number of
        /// seconds and leaves non-web entries alone. For example, an entry at 300 decremented by 60
        /// on five calls reaches 0, which RemoveExpiredConnection then treats as expired. The Count
        /// check before the lock is only a shortcut; the filter and the updates run under the lock.
        /// </summary>
        public static void UpdateConnectionExpiryTime(int TimeInSeconds)
        {
            if (_Connections != null && _Connections.Count > 0)
            {
                lock (_Connections)
                {
                    // ToList makes the selection before any value changes. Each KeyValuePair holds
                    // a reference to its connection, so the update reaches the entry stored in the
                    // list.
                    List<KeyValuePair<string, WcfClientConnection>> selectedWcfClients = _Connections.Where(x => x.Value.IsWebClient).ToList();
                    if (selectedWcfClients != null && selectedWcfClients.Count > 0)
                    {
                        selectedWcfClients.ForEach(x =>
                        {
                            x.Value.SessionExpiryTime = x.Value.SessionExpiryTime - TimeInSeconds;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Logs off every web client whose remaining time has dropped below 1. The keys are copied
        /// with ToList before AutoLogoffWebClientBySessionId removes entries, so removal does not
        /// break the enumeration. Inside that method the removal relies on the lock taken here,
        /// which the same thread can enter again because Monitor locks are reentrant.
        /// </summary>
        public static void RemoveExpiredConnection()
        {
            if (_Connections != null && _Connections.Count > 0)
            {
                lock (_Connections)
                {
                    _Connections.Where(con => con.Value.IsWebClient && con.Value.SessionExpiryTime < 1).Select(con => con.Key).ToList().ForEach(x =>
                    {
                        AutoLogoffWebClientBySessionId(x);
                    });
                }
            }
        }

        /// <summary>
        /// Sends at most one expiry-warning push per warning window. An entry qualifies when it is
        /// a web client, has a subscription, has a positive warning threshold and has remaining
        /// time below that threshold. For example, with a threshold of 120 and 90 seconds left the
        /// entry qualifies. Errors during the pass are only logged.
        /// </summary>
        public static void CheckForExpiryWarningNotification()
        {
            try
            {
                if (_Connections != null && _Connections.Count > 0)
                {
                    lock (_Connections)
                    {
                        using (var selectedConnections = _Connections.Where(con => con.Value.IsWebClient
                        && con.Value.SessionExpiryTime < con.Value.SessionExpiryWarningTime && con.Value.SessionExpiryWarningTime > 0
                        && !string.IsNullOrEmpty(con.Value.NotificationSubInfo)).GetEnumerator())
                        {
                            while (selectedConnections.MoveNext())
                            {
                                var sessionInfo = selectedConnections.Current;
                                // The send runs on the thread pool and is not awaited, so the lock
                                // is released without waiting on the push service, and the result
                                // is only logged. sessionInfo is a new local in each iteration, so
                                // each task keeps its own entry.
                                Task.Run(async () =>
                                {
                                    if (await PushNotificationService.SendNotification(NotificationFactory.NotificationType.TOKEN_EXPIRY_WARNING, sessionInfo.Value.NotificationSubInfo))
                                    {
                                        Bis.Core.BisLogger.Instance.WriteNormal(String.Format("SC {0} notification sent to session {1}", NotificationFactory.NotificationType.TOKEN_EXPIRY_WARNING, sessionInfo.Key));
                                    }
                                    else
                                    {
                                        Bis.Core.BisLogger.Instance.WriteNormal(String.Format("SC {0} notification not sent to session {1}", NotificationFactory.NotificationType.TOKEN_EXPIRY_WARNING, sessionInfo.Key));
                                    }
                                });
                                // Setting the threshold to -1 fails the "> 0" test on the next
                                // pass, so no second warning is sent until UpdateSessionInfo
                                // computes a new threshold. It is set whether or not the queued
                                // send later succeeds, so a failed warning is not retried.
                                sessionInfo.Value.SessionExpiryWarningTime = -1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(ex.ToString());
            }
        }

        /// <summary>
        /// Static logoff for one expired web client. The entry is removed at once, under the lock
        /// held by RemoveExpiredConnection, and all back-end work runs later on a pool thread, so
        /// that lock is not held during logoff, Shutdown or push sending. An unknown id is logged
        /// as an error, and exceptions here are only logged.
        /// </summary>
        private static void AutoLogoffWebClientBySessionId(string SessionId)
        {
            WcfClientConnection connectionToClose = null;
            string notificationSubscription = string.Empty;
            try
            {
                connectionToClose = GetConnectionBySessionId(SessionId);
                // The subscription is read before removal so that the TOKEN_EXPIRED push can still
                // be addressed after the entry is gone.
                notificationSubscription = connectionToClose?.NotificationSubInfo;
                if (connectionToClose != null)
                {
                    // From here on, the id stored in the connection is used for removal, logging
                    // and subscription cleanup instead of the id passed in.
                    SessionId = connectionToClose.SessionId;
                    _Connections.Remove(SessionId);
                    // Do the clean-up asynchronously
                    Task.Run(() =>
                    {
                        // Repeats the steps of LogoffConnection inline: unsubscribe alarm messages
                        // if subscribed, then back-end logoff inside the
                        // ConnectionTimerStopperStarter block. Shutdown and the log entry come
                        // after the block ends.
                        connectionToClose.Closing = true;
                        using (new ConnectionTimerStopperStarter(connectionToClose, WcfClientConnection.ConnectionType.States))
                        {
                            if (connectionToClose.AlarmMessagesSubscribed)
                            {
                                connectionToClose.ClientProxy.AlarmMessages.UnsubscribeAlarmMessages();
                            }
                            connectionToClose.ClientProxy.Authentication.Logoff();
                        }
                        connectionToClose.Shutdown();
                        BisLogger.Instance.WriteNormal("Smart client Session '{0}' Auto logged off successfully due to expired session from host {1}", SessionId, connectionToClose.ClientComputer);
                        if (!string.IsNullOrEmpty(notificationSubscription))
                        {
                            // Nested task that is not awaited. The stored subscription is removed
                            // after the send attempt whether or not the push went out.
                            Task.Run(async () =>
                            {
                                bool notificationSent = await PushNotificationService.SendNotification(NotificationFactory.NotificationType.TOKEN_EXPIRED, notificationSubscription);
                                NotificationSubscriptionManager notificationSubscriptionManager = new NotificationSubscriptionManager();
                                notificationSubscriptionManager.RemoveNotificationSubscription(SessionId);
                                if (notificationSent)
                                {
                                    Bis.Core.BisLogger.Instance.WriteNormal(String.Format("SC {0} notification sent to SessionId {1}", NotificationFactory.NotificationType.TOKEN_EXPIRED, SessionId));
                                }
                                else
                                {
                                    Bis.Core.BisLogger.Instance.WriteNormal(String.Format("SC {0} notification not sent to SessionId {1}", NotificationFactory.NotificationType.TOKEN_EXPIRED, SessionId));
                                }
                            });
                        }
                    });
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: AutoLogoff, unknown sessionid: {0}", SessionId);
                }
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: AutoLogoff, Exception: {0} ! ", ex.ToString());
            }
        }

        /// <summary>
        /// Logs the caller on to BIS and keeps its connection registered. The client address is
        /// resolved to IPv4 first, and a failure returns eClientIPResolveFailed without touching
        /// the list. Then the trace name is built, an existing entry for this session is reused or
        /// a new one is created and registered, and the back-end logon runs. A failed or null logon
        /// removes the entry and shuts it down, and any exception does the same and returns null.
        /// </summary>
        public BisClientProxyInterfaces.Authentication.AuthenticationResult SynchronLogon(string myComputer, string username, string password, int timeoutSeconds)
        {
            WcfClientConnection connection = null;
            try
            {
                string IPAddressString;
                if (!GetValidIPAddress(myComputer, out IPAddressString))
                {
                    Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: SynchronLogon, invalid computer name or IP! ", myComputer);
                    return new BisClientProxyInterfaces.Authentication.AuthenticationResult { ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.eClientIPResolveFailed, AuthorizationIdentifier = string.Empty, WcfSession = string.Empty };
                }
                string id = OperationContext.Current.SessionId;
                // Example: session id "abc=7" with computer "PC1" gives "PC1[7]". An id without
                // '=' leaves the name as passed.
                int index = id.IndexOf('=');
                if (-1 != index)
                {
                    myComputer = string.Format("{0}[{1}]", myComputer, id.Substring(index + 1));
                }
                _ClientComputer = myComputer;

                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "SynchronLogon ({0}): username: {1}, timeoutSeconds:{2}", id, username, timeoutSeconds);


                lock (_Connections)
                {
                    _Connections.TryGetValue(id, out connection);
                }
                // A new connection is added to the shared list before the back-end logon, so a
                // failed logon has to remove it again, as the result handling below does.
                if (connection == null)
                {
                    // The callback channel of the current call is stored in the connection, and
                    // the caller's display name, not the resolved address, is passed to
                    // Factory.CreateNewClient.
                    connection = new WcfClientConnection(Factory.CreateNewClient(myComputer), OperationContext.Current.GetCallbackChannel<IBisClientProxyCallBacks>(), id, myComputer);
                    Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: SynchronLogon, new client ! ", myComputer);

                    // The subscriptions come after AddConnection, so callbacks arriving straight
                    // away can find the entry through GetCurrentConnection.
                    AddConnection(id, connection);
                    connection.ClientProxy.Authentication.SubscribeConnectionState(connection.OnConnectionState);
                    connection.ClientProxy.Authentication.SubscribeBisServerStatus(OnBisServerStatusChanged);
                    connection.ClientProxy.Authentication.LogoffOnBISDisconnected(IndicateBisDisconnected);
                    if (username.Contains("\\"))
                        username = username.Substring(username.IndexOf('\\') + 1);

                    // Must run before the IsWebClient checks below, because this call reads the
                    // flag from the incoming header.
                    SetInternalClientProperties(connection, username);
                    if (connection.IsWebClient)
                    {
                        connection.ClientProxy.Authentication.AutoReconnectPeriodSeconds = 10;
                        connection.SessionLastRefreshDateTime = connection.SessionLogonDateTime = DateTime.Now;
                        connection.LoginOperatorName = username;
                        // Web clients register LogOffOnBisDisconnected as well. Both this handler
                        // and IndicateBisDisconnected, registered above, are passed to
                        // LogoffOnBISDisconnected.
                        connection.ClientProxy.Authentication.LogoffOnBISDisconnected(LogOffOnBisDisconnected);
                    }
                }

                // The final argument is true only for non-web clients. The resolved IPv4 string is
                // passed next to the credentials.
                BisClientProxyInterfaces.Authentication.AuthenticationResult result = connection.ClientProxy.Authentication.SynchronLogon(null, username, password, timeoutSeconds, IPAddressString, !connection.IsWebClient);

                if (null != result)
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: ELogonResult:{0},  AuthorizationIdentifier: {1} ", result.ELogonResult, result.AuthorizationIdentifier);
                    // Web-client logons are also written to the normal log with user, session and
                    // host, beside the trace.
                    if (connection.IsWebClient)
                        BisLogger.Instance.WriteNormal("SC login response for User:{0} SessionId:{1} from {2} Response:{3} ", username, connection.SessionId, connection.ClientComputer, result.ELogonResult);
                    // The entry is removed and shut down on any result other than Ok, but the
                    // result is still returned so the client sees the reason.
                    if (result.ELogonResult != BisClientProxyInterfaces.Authentication.ELogonResult.Ok && connection != null)
                    {
                        RemoveCurrentConnection();
                        connection.Shutdown();
                    }
                    // Runs for every non-null result but acts only on Ok or PasswordOutOfDate.
                    // When it asks for logoff, Logoff removes and shuts down this session's entry
                    // if the entry is still registered, and the rewritten result code is returned.
                    if (ValidateSameUsernamePasswordPolicy(result, username, password, connection.SessionId, connection.ClientComputer))
                    {
                        Logoff();
                    }
                    // The result carries the raw WCF session id, not the display name.
                    result.WcfSession = id;
                    return result;
                }
                else
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: null");
                    if (connection != null)
                    {
                        RemoveCurrentConnection();
                        connection.Shutdown();
                    }
                    return null;
                }
            }
            catch (Exception exception)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: SynchronLogon, Exception: {1} ! ", myComputer, exception.Message);
                Bis.Core.BisLogger.Instance.WriteNormal(exception.ToString());
                if (connection != null)
                {
                    RemoveCurrentConnection();
                    connection.Shutdown();
                }
                return null;
            }
        }

        /// <summary>
        /// Checks credentials without registering a session. A temporary connection with no
        /// callback channel is built, used once and shut down, and nothing is added to
        /// _Connections. Address resolution and the trace name work as in SynchronLogon. The
        /// same-username-password rule may rewrite the result code, but its logoff request is
        /// ignored here.
        /// </summary>
        public BisClientProxyInterfaces.Authentication.AuthenticationResult CheckUserAuthentication(string myComputer, string username, string password, int timeoutSeconds)
        {
            WcfClientConnection tmpConnection = null;
            try
            {
                string IPAddressString;
                if (!GetValidIPAddress(myComputer, out IPAddressString))
                {
                    Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: CheckUserAuthentication, invalid computer name or IP! ", myComputer);
                    return new BisClientProxyInterfaces.Authentication.AuthenticationResult { ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.eClientIPResolveFailed, AuthorizationIdentifier = string.Empty, WcfSession = string.Empty };
                }
                string id = OperationContext.Current.SessionId;
                int index = id.IndexOf('=');
                if (-1 != index)
                {
                    myComputer = string.Format("{0}[{1}]", myComputer, id.Substring(index + 1));
                }
                _ClientComputer = myComputer;

                // Unlike in SynchronLogon, the domain prefix is removed before tracing, so the
                // trace shows the short name.
                if (username.Contains("\\"))
                    username = username.Substring(username.IndexOf('\\') + 1);

                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "CheckUserAuthentication ({0}): username: {1}, timeoutSeconds:{2}", id, username, timeoutSeconds);

                tmpConnection = new WcfClientConnection(Factory.CreateNewClient(myComputer), null, id, myComputer);
                Bis.Core.BisLogger.Instance.WriteNormal("{0} | ClientProxy WCF Server: CheckUserAuthentication, new user authentication ! ", myComputer);

                BisClientProxyInterfaces.Authentication.AuthenticationResult result = tmpConnection.ClientProxy.Authentication.CheckUserAuthentication(null, username, password, timeoutSeconds, IPAddressString);
                if (null != result)
                {
                    WcfTracer.Instance.TraceInputWithComputer(myComputer, "    returned: ELogonResult:{0},  AuthorizationIdentifier: {1} ", result.ELogonResult, result.AuthorizationIdentifier);
                    ValidateSameUsernamePasswordPolicy(result, username, password, tmpConnection.SessionId, tmpConnection.ClientComputer);
                }
                else
                {
                    WcfTracer.Instance.TraceInputWithComputer(myComputer, "    returned: null");
                }
                // Shutdown runs before the result is returned, so the temporary back-end client
                // never outlives the call.
                tmpConnection.Shutdown();
                result.WcfSession = id;
                return result;
            }
            catch (Exception exception)
            {
                Bis.Core.BisLogger.Instance.WriteError("{0} | ClientProxy WCF Server: CheckUserAuthentication, Exception: {1} ! ", myComputer, exception.Message);
                Bis.Core.BisLogger.Instance.WriteError(exception.ToString());
                if (tmpConnection != null)
                    tmpConnection.Shutdown();
                return null;
            }
        }

        /// <summary>
        /// Changes a password through a temporary, unregistered connection. Two checks run before
        /// any address resolution. A username containing a backslash is refused with
        /// eActiveDirectoryPasswordChangeFailed. A new password for which
        /// PasswordPolicyValidator.ValidatePasswordPolicy returns true is refused with
        /// ePasswordPolicyNotMet. These early results carry an empty WcfSession, while a back-end
        /// result gets the session id.
        /// </summary>
        public BisClientProxyInterfaces.Authentication.AuthenticationResult ChangePassword(string myComputer, string username, string oldPassword, string newPassword, int timeoutSeconds)
        {
            WcfClientConnection tmpConnection = null;
            try
            {
                BisClientProxyInterfaces.Authentication.AuthenticationResult result;
                if (username.Contains("\\"))
                {
                    BisLogger.Instance.WriteNormal("{0} | ClientProxy WCF Server: ChangePassword - active directory user {1} cannot change password", myComputer, username);
                    result = new BisClientProxyInterfaces.Authentication.AuthenticationResult();
                    result.AuthorizationIdentifier = string.Empty;
                    result.WcfSession = string.Empty;
                    result.ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.eActiveDirectoryPasswordChangeFailed;
                    return result;
                }
                if (PasswordPolicyValidator.ValidatePasswordPolicy(newPassword) == true)
                {
                    BisLogger.Instance.WriteNormal("{0} | ClientProxy WCF Server: ChangePassword - new password does not meet the password policy", myComputer);
                    result = new BisClientProxyInterfaces.Authentication.AuthenticationResult();
                    result.AuthorizationIdentifier = string.Empty;
                    result.WcfSession = string.Empty;
                    result.ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.ePasswordPolicyNotMet;
                    return result;
                }
                string IPAddressString;
                if (!GetValidIPAddress(myComputer, out IPAddressString))
                {
                    Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: ChangePassword, invalid computer name or IP! ", myComputer);
                    return new BisClientProxyInterfaces.Authentication.AuthenticationResult { ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.eClientIPResolveFailed, AuthorizationIdentifier = string.Empty, WcfSession = string.Empty };
                }
                string id = OperationContext.Current.SessionId;
                int index = id.IndexOf('=');
                if (-1 != index)
                {
                    myComputer = string.Format("{0}[{1}]", myComputer, id.Substring(index + 1));
                }
                _ClientComputer = myComputer;

                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "ChangePassword ({0}): username: {1}, timeoutSeconds:{2}", id, username, timeoutSeconds);

                tmpConnection = new WcfClientConnection(Factory.CreateNewClient(myComputer), null, id, myComputer);
                // Unlike the logon methods, the username is passed on unchanged, because backslash
                // names were already refused above.
                result = tmpConnection.ClientProxy.Authentication.ChangePassword(null, username, oldPassword, newPassword, timeoutSeconds, IPAddressString);

                if (null != result)
                {
                    if (result.ELogonResult == BisClientProxyInterfaces.Authentication.ELogonResult.Ok)
                    {
                        BisLogger.Instance.WriteNormal("{0} | Changepassword for user {1} success", myComputer, username);
                    }
                    else
                    {
                        BisLogger.Instance.WriteWarning("{0} | Changepassword for user {1} failed reason {2}", myComputer, username, result.ELogonResult);
                    }
                    result.WcfSession = id;
                }
                else
                {
                    WcfTracer.Instance.TraceInputWithComputer(myComputer, "    returned: null");
                }
                tmpConnection.Shutdown();
                return result;
            }
            catch (Exception exception)
            {
                Bis.Core.BisLogger.Instance.WriteError("{0} | ClientProxy WCF Server: ChangePassword, Exception: {1} ! ", myComputer, exception.Message);
                Bis.Core.BisLogger.Instance.WriteError(exception.ToString());
                if (tmpConnection != null)
                    tmpConnection.Shutdown();
                return null;
            }
        }

        /// <summary>
        /// Returns true when the caller should log the session off. Only Ok and PasswordOutOfDate
        /// results are checked. Unless the registry switch disables the rule, a username equal to
        /// the password ignoring case, such as "Admin" and "admin", turns the result code into
        /// eDefaultPasswordChangeNotAllowed. The result object is changed in place, so the caller
        /// returns the new code.
        /// </summary>
        private bool ValidateSameUsernamePasswordPolicy(BisClientProxyInterfaces.Authentication.AuthenticationResult result, string username, string password, string sessionId, string clientComputer)
        {
            bool logoffNeeded = false;
            if (result.ELogonResult == BisClientProxyInterfaces.Authentication.ELogonResult.Ok || result.ELogonResult == BisClientProxyInterfaces.Authentication.ELogonResult.PasswordOutOfDate)
            {
                if (IsDisabledDefaultPasswordChange() == false)
                {
                    if (String.Compare(username, password, true) == 0)
                    {
                        BisLogger.Instance.WriteNormal("Change password required for User:" + username + " SessionId:" + sessionId + " from " + clientComputer + ".");
                        result.ELogonResult = BisClientProxyInterfaces.Authentication.ELogonResult.eDefaultPasswordChangeNotAllowed;
                        logoffNeeded = true;
                    }
                }
            }
            return logoffNeeded;
        }

        /// <summary>
        /// Resolves a client name or address to an IPv4 string, replaced by the loopback address
        /// when it belongs to this machine. It tries, in order: an IPv4 literal, an IPv4-mapped
        /// IPv6 literal, a DNS lookup of the input, and a DNS lookup of the name with its domain
        /// removed. It returns false, with the output left empty, when none of these yields an IPv4
        /// address.
        /// </summary>
        private bool GetValidIPAddress(string input, out string outIPv4Address)
        {
            input = input.Trim();
            outIPv4Address = string.Empty; //this is the output, do not read if not set by local

            if (string.IsNullOrEmpty(input))
            {
                Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: GetValidIPAddress - Input is Empty", input);
                return false;
            }

            //resolves a host ip address address string, does return false if input may is NULL or input could not be resolved
            IPAddress tmpAddress;
            if (IPAddress.TryParse(input, out tmpAddress))
            {
                switch (tmpAddress.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        {
                            // is IPv4 ( x.x.x.x )
                            System.Text.RegularExpressions.Regex ip4Regex = new System.Text.RegularExpressions.Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$");
                            System.Text.RegularExpressions.Match ipMatch = ip4Regex.Match(input);
                            if (ipMatch.Success)
                            {
                                outIPv4Address = GetLocalIPIfLocal(tmpAddress.ToString());
                                return true;//it must be a ipv4 address so we are done here
                            }
                            break;
                        }
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        {
                            if (tmpAddress.IsIPv4MappedToIPv6)
                            {
                                outIPv4Address = GetLocalIPIfLocal(tmpAddress.MapToIPv4().ToString());
                                Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: GetValidIPAddress - resolved IPv6 to IPv4 address {1}", input, outIPv4Address);
                                return true;
                            }
                            break;
                        }
                    default:
                        break;
                }
            }

            IPHostEntry entry = null;
            try
            {
                // A lookup failure is only logged. entry stays null, and the short-name fallback
                // below then works on the raw input.
                entry = Dns.GetHostEntry(input); //pass host name or some other nasty stuff that we need to resolve
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: GetValidIPAddress - Unable to resolve host entry, exception {1}", input, e.Message);
            }

            IPAddress retIp = null;
            if (entry != null)
            {
                // Only IPv4 entries count. A host that resolves only to IPv6 goes on to the
                // short-name fallback.
                retIp = entry.AddressList.FirstOrDefault(addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }

            //try to get an IP address from only the hostname without a domain part
            if (retIp == null)
            {
                // Example: "host.corp.local" with no IPv4 answer becomes "host". A name with no
                // dot, or one starting with a dot, gives an empty short name and the method fails.
                string hostname = entry == null ? input : entry.HostName;
                int firstDotIndex = hostname.IndexOf('.');
                string hostnameWithoutDomain = string.Empty;
                if (firstDotIndex > 0)
                {
                    hostnameWithoutDomain = hostname.Substring(0, firstDotIndex);
                }
                if (String.IsNullOrEmpty(hostnameWithoutDomain))
                {
                    Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: GetValidIPAddress - Unable to resolve IPv4 address for hostname {1}", input, hostname);
                    return false;
                }
                else
                {
                    Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: GetValidIPAddress - trying without domain name {1}", input, hostnameWithoutDomain);
                    // There can be situations where the DNS server is not set up - in which case GetHostEntry works with local machine name but throws error when trying to access addresslist for remote or local host names
                    // To eliminate this error, we can use try catch mechanism... This will allow the client web app to connect successfully...   
                    try
                    {
                        // Both the lookup and the access to its address list are inside the try,
                        // so any DNS error here ends in false instead of an exception.
                        retIp = Dns.GetHostEntry(hostnameWithoutDomain).AddressList.FirstOrDefault(addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    }
                    catch (Exception e)
                    {
                        Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: GetValidIPAddress - Unable to resolve host entry, exception {1}", hostnameWithoutDomain, e.Message);
                        return false;
                    }
                    if (retIp == null)
                    {
                        Bis.Core.BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: GetValidIPAddress - Unable to resolve IPv4 address for hostname without domain {1}", input, hostnameWithoutDomain);
                        return false;
                    }
                }
            }
            // Reached only when retIp is set, either by the first lookup or by the short-name
            // lookup.
            outIPv4Address = GetLocalIPIfLocal(retIp.ToString());
            Bis.Core.BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: GetValidIPAddress - resolved to IPv4 address {1}", input, outIPv4Address);
            return true;//success
        }

        private string GetLocalIPIfLocal(string input)
        {
            try
            {
                List<string> addresses = new List<string>();
                IPHostEntry localhostEntries = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress address in localhostEntries.AddressList)
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        addresses.Add(address.ToString()); // all local ip v4 addresses
                    }
                }
                //localhost is also a addresses to check for
                addresses.Add(LOCAL_IP_ADDR);
                if (addresses.Contains(input))
                {
                    return LOCAL_IP_ADDR; // works faster if client is local
                }
            }
            catch (Exception e)
            {
                BisLogger.Instance.WriteError("{0} | EntitiesProxy WCF Server: GetLocalIPIfLocal - Unable to get local IP addresses, exception {1}", input, e.Message);
                return input;
            }
            return input;
        }

        /// <summary>
        /// Sets IsWebClient from the boolean header "IsInternalClient" in namespace
        /// "InternalClient". FindHeader returns -1 when the header is absent, and the flag then
        /// keeps the value the connection started with. A header that cannot be read as a bool is
        /// logged and otherwise ignored.
        /// </summary>
        private void SetInternalClientProperties(WcfClientConnection connection, string username)
        {
            try
            {
                int headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader("IsInternalClient", "InternalClient");
                if (-1 < headerIndex)
                {
                    connection.IsWebClient = OperationContext.Current.IncomingMessageHeaders.GetHeader<bool>(headerIndex);
                    BisLogger.Instance.WriteNormal("SC New client login attempted for User:{0} SessionId:{1} from {2} ", username, connection.SessionId, connection.ClientComputer);
                }
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal(exception.ToString());
            }
        }

        /// <summary>
        /// Does nothing while PushService reports shutdown. Otherwise it calls
        /// PushService.SendLogOffOnBisDisconnectedToHub and, if the session is subscribed, sends a
        /// BIS_STOPPED push; neither is awaited. Logoff then runs at once. SessionId is copied
        /// first so the queued calls still have it after the entry is gone.
        /// </summary>
        private void LogOffOnBisDisconnected()
        {
            try
            {
                if (false == PushService.IsShutdown)
                {
                    WcfClientConnection connection = GetCurrentConnection();
                    if (null != connection)
                    {
                        string SessionId = connection.SessionId;
                        Task.Run(async () =>
                        {
                            await PushService.SendLogOffOnBisDisconnectedToHub(SessionId);
                        });
                        if (!string.IsNullOrEmpty(connection.NotificationSubInfo))
                        {
                            Task.Run(async () =>
                            {
                                // The lambda reads connection.NotificationSubInfo when it runs,
                                // not when it is queued. Logoff leaves that property as it is, so
                                // the subscription is still available here.
                                if (await PushNotificationService.SendNotification(NotificationFactory.NotificationType.BIS_STOPPED, connection.NotificationSubInfo))
                                {
                                    BisLogger.Instance.WriteNormal(String.Format("SC {0} notification sent for session id {1}", NotificationFactory.NotificationType.BIS_STOPPED, SessionId));
                                }
                                else
                                {
                                    BisLogger.Instance.WriteNormal(String.Format("SC {0} notification not sent for session id {1}", NotificationFactory.NotificationType.BIS_STOPPED, SessionId));
                                }
                            });
                        }
                        Logoff();
                    }
                }
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal(exception.ToString());
            }
        }

        /// <summary>
        /// Passes the new status to the connection and then calls StopAndDisposeTimers on it. A
        /// session whose entry is already gone is ignored.
        /// </summary>
        private void OnBisServerStatusChanged(BisServerStatus bisServerStatus)
        {
            WcfClientConnection connection = GetCurrentConnection();
            if (null != connection)
            {
                connection.OnBisServerStatusChanged(bisServerStatus);
                connection.StopAndDisposeTimers();
            }
        }

        /// <summary>
        /// Same as OnBisServerStatusChanged, with the status fixed to Stopped.
        /// </summary>
        private void IndicateBisDisconnected()
        {
            WcfClientConnection connection = GetCurrentConnection();
            if (null != connection)
            {
                connection.OnBisServerStatusChanged(BisServerStatus.Stopped);
                connection.StopAndDisposeTimers();
            }
        }

        /// <summary>
        /// Logs this session off. The subscription and, for web clients, the session id are read
        /// first. The entry is removed from the shared list before the back-end logoff, so other
        /// calls no longer find a connection that is closing. Shutdown follows LogoffConnection,
        /// and a web client's stored push subscription is dropped last. An unknown session is only
        /// logged.
        /// </summary>
        public void Logoff()
        {
            try
            {
                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "Logoff");

                WcfClientConnection connection = GetCurrentConnection();

                string notificationSubInfo = string.Empty;
                if (null != connection)
                {
                    notificationSubInfo = connection.NotificationSubInfo;
                    connection.Closing = true;
                    string sessionId = string.Empty;

                    // The session id is captured only for web clients, because only they log the
                    // "SC Session" line and clear a stored subscription below.
                    if (connection.IsWebClient)
                        sessionId = connection.SessionId;

                    RemoveCurrentConnection();
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        BisLogger.Instance.WriteNormal("{0} | EntitiesProxy WCF Server: Logoff, client logged off ! ", connection.ClientComputer);

                        LogoffConnection(connection);

                        connection.Shutdown();
                    }
                    if (connection.IsWebClient)
                    {
                        BisLogger.Instance.WriteNormal("SC Session '{0}' logged off successfully from host {1}", sessionId, connection.ClientComputer);
                        if (!string.IsNullOrEmpty(notificationSubInfo))
                        {
                            NotificationSubscriptionManager notificationSubscriptionManager = new NotificationSubscriptionManager();
                            notificationSubscriptionManager.RemoveNotificationSubscription(sessionId);
                        }
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: Logoff, unknown sessionid: {0}", _SessionId);
                }
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: Logoff, Exception: {0} ! ", exception.Message);
                BisLogger.Instance.WriteNormal(exception.ToString());
            }
        }

        /// <summary>
        /// Marks the connection as closing and runs Logoff, which already removes and shuts it
        /// down, then calls Shutdown on the same object again. Exceptions are only logged.
        /// </summary>
        public void LogoffInternalClient()
        {
            try
            {
                // remove from the list
                WcfClientConnection connection = GetCurrentConnection();
                if (null != connection)
                {
                    connection.Closing = true;
                    Logoff();
                    connection.Shutdown();
                }
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: LogoffInternalClient, Exception: {0} ! ", exception.ToString());
            }
        }

        /// <summary>
        /// Refreshes a web client's lifetime. The remaining seconds, warning threshold and refresh
        /// time are set under the list lock, so the static countdown and warning passes see them
        /// together. The threshold is the configured percentage of the lifetime: 600 seconds at 20
        /// percent gives 120, which also re-enables a warning that was set to -1. A missing setting
        /// converts to 0, and a threshold of 0 never triggers a warning. Non-web entries are left
        /// unchanged.
        /// </summary>
        public void UpdateSessionInfo(string sessionId, int Expirationtime)
        {
            bool bReturnUnknownSession = false;
            try
            {
                WcfClientConnection connection = GetConnectionBySessionId(sessionId);
                if (connection != null)
                {
                    if (connection.IsWebClient)
                    {
                        lock (_Connections)
                        {
                            connection.SessionExpiryTime = Expirationtime;
                            connection.SessionExpiryWarningTime = Convert.ToDouble(Convert.ToDecimal(Expirationtime) * (Convert.ToDecimal(Convert.ToInt32(ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_SSN_EXPIRATION_WAR_NOTIF])) / 100m));
                            connection.SessionLastRefreshDateTime = DateTime.Now;
                        }
                    }
                }
                else
                {
                    bReturnUnknownSession = true;
                }
            }
            catch (Exception exception)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: UpdateSessionInfo, Exception: {0} ! ", exception.ToString());
            }
            // An unknown id throws after the try block, so the caller receives UNKNOWN_SESSION.
            // Other errors are only logged.
            if (bReturnUnknownSession)
            {
                throw new Exception(UNKNOWN_SESSION);
            }
        }

        /// <summary>
        /// Static logoff for a given session id, usable without an instance and for any entry, web
        /// or not. The order is: remove from the list, back-end logoff inside the
        /// ConnectionTimerStopperStarter block, log, then Shutdown. Unlike
        /// AutoLogoffWebClientBySessionId it runs synchronously and leaves any stored push
        /// subscription in place. An unknown id does nothing.
        /// </summary>
        public static void LogOffInactiveSession(string sessionId)
        {
            try
            {
                WcfClientConnection connection = GetConnectionBySessionId(sessionId);
                if (connection != null)
                {
                    lock (_Connections)
                    {
                        _Connections.Remove(sessionId);
                    }
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        LogoffConnection(connection);
                    }
                    Bis.Core.BisLogger.Instance.WriteNormal("SC Inactive client Session '{0}' logged off successfully from host {1}", sessionId, connection.ClientComputer);
                    connection.Shutdown();
                }
            }
            catch (Exception exception)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("SC Error in LogOffInactiveSession session:{0}, Exception: {1} ! ", sessionId, exception.ToString());
            }
        }

        /// <summary>
        /// Returns the session ids of the web-client entries, read under the lock into a new list
        /// that the caller owns.
        /// </summary>
        public static List<string> GetWebClientSession()
        {
            List<string> sessionList = new List<string>();
            lock (_Connections)
            {
                _Connections.Where(x => x.Value.IsWebClient).ToList().ForEach(x =>
                {
                    sessionList.Add(x.Value.SessionId);
                });
            }
            return sessionList;
        }

        /// <summary>
        /// Subscribes the session to the named detectors and passes the connection's
        /// OnLineConditionChanges as the handler. With tracing on, only the first ten names are
        /// written, followed by "...,": 25 names trace the count 25 and ten names. A null result
        /// from the back end triggers EmergencyLogoff on the proxy, and null is returned.
        /// Exceptions also return null.
        /// </summary>
        public Detector[] SubscribeDetectorQualifiedNames(string[] displaynames)
        {
            try
            {
                if (WcfTracer.Instance.IsActivated)
                {
                    string displaynamesText = string.Empty;
                    int number = 0;
                    foreach (string displayname in displaynames)
                    {
                        displaynamesText += string.Format("{0}, ", displayname);
                        if (10 == ++number)
                        {
                            displaynamesText += "...,";
                            break;
                        }
                    }
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "SubscribeDetectorQualifiedNames, {0} displaynames, displaynames: {1}", displaynames.Length,
                                                                displaynamesText);
                }

                WcfClientConnection connection = GetCurrentConnection();
                Detector[] detectors = null;
                if (connection != null)
                {
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        detectors = connection.ClientProxy.Entities.SubscribeDetectorQualifiedNames(connection.OnLineConditionChanges, displaynames);
                        if (detectors == null)
                        {
                            // detector == null, probably whole BIS server down
                            (connection.ClientProxy as BisClientProxy).EmergencyLogoff();
                        }
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: SubscribeDetectorQualifiedNames, unknown sessionid: {0}", OperationContext.Current.SessionId);
                }

                if (null != detectors)
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0} detectors ", detectors.Length);
                }
                else
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: null");
                }
                return detectors;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: SubscribeDetectorQualifiedNames, Exception: {0} ! ", exception.Message);
                BisLogger.Instance.WriteNormal(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns true whenever the call reaches the service. Apart from the trace it does
        /// nothing, and it does no session lookup.
        /// </summary>
        public bool Ping(int pingNumber)
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "States-Ping: {0}", pingNumber);
            return true;
        }

        /// <summary>
        /// Returns false when the feature is not licensed, when the session is unknown and when the
        /// check throws.
        /// </summary>
        public bool IsMultiBisFeatureLicensed()
        {
            try
            {
                WcfClientConnection connection = GetCurrentConnection();
                bool licensed = false;
                if (connection != null)
                {
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "IsMultiBisFeatureLicensed");
                        licensed = connection.ClientProxy.Entities.IsMultiBisFeatureLicensed();
                        WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0}", licensed);
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: IsMultiBisFeatureLicensed, unknown sessionid: {0}", OperationContext.Current.SessionId);
                }
                return licensed;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: IsMultiBisFeatureLicensed, Exception: {0} ! ", exception.ToString());
                BisLogger.Instance.WriteNormal(exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Runs a command given as XML on the listed detectors. The XML becomes a CommandValue
        /// inside the ConnectionTimerStopperStarter block, so an error there is caught by the outer
        /// handler and reported as false. Tracing lists at most ten detector names. An unknown
        /// session also returns false.
        /// </summary>
        public bool ExecuteCommand(Detector[] detectors, string commandXml)
        {
            ICommandValue commandValue;
            string id;
            WcfClientConnection connection;
            bool resultExecuteCommand;
            try
            {
                if (WcfTracer.Instance.IsActivated)
                {
                    string displaynamesText = string.Empty;
                    int number = 0;
                    foreach (Detector detector in detectors)
                    {
                        displaynamesText += string.Format("{0}, ", detector.FullName);
                        if (10 == ++number)
                        {
                            displaynamesText += "...,";
                            break;
                        }
                    }
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "ExecuteCommand: {0} detectors, detectors: {1}, commandXml: {2}", detectors.Length,
                                                                displaynamesText, commandXml);
                }

                id = OperationContext.Current.SessionId;
                connection = GetCurrentConnection();
                resultExecuteCommand = false;
                if (connection != null)
                {
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        commandValue = new Ixdalin.BIS.CommonRequirementsImpl.CommandValue(commandXml);
                        resultExecuteCommand = connection.ClientProxy.Entities.ExecuteCommand(detectors, commandValue);
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: Logoff, unknown sessionid: {0}", id);
                }
                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0}", resultExecuteCommand);
                return resultExecuteCommand;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: ExecuteCommand, Exception: {0} ! ", exception.Message);
                BisLogger.Instance.WriteNormal(exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same flow as ExecuteCommand, but the targets are address ids instead of Detector
        /// objects.
        /// </summary>
        public bool ExecuteCommandForAddressIds(string[] addressIds, string commandXml)
        {
            ICommandValue commandValue;
            string id;
            WcfClientConnection connection;
            bool resultExecuteCommand;
            try
            {
                if (WcfTracer.Instance.IsActivated)
                {
                    string addressIdsText = string.Empty;
                    int number = 0;
                    foreach (string str in addressIds)
                    {
                        addressIdsText += string.Format("{0}, ", str);
                        if (10 == ++number)
                        {
                            addressIdsText += "...,";
                            break;
                        }
                    }
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "ExecuteCommandForAddressIds: {0} addressIds, Addresses: {1}, commandXml: {2}", addressIds.Length,
                                                                addressIdsText, commandXml);
                }

                id = OperationContext.Current.SessionId;
                connection = GetCurrentConnection();
                resultExecuteCommand = false;
                if (connection != null)
                {
                    using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                    {
                        commandValue = new Ixdalin.BIS.CommonRequirementsImpl.CommandValue(commandXml);
                        resultExecuteCommand = connection.ClientProxy.Entities.ExecuteCommandForAddressIds(addressIds, commandValue);
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("BisClientProxyWcfServer: Logoff, unknown sessionid: {0}", id);
                }
                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0}", resultExecuteCommand);
                return resultExecuteCommand;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("EntitiesProxy WCF Server: ExecuteCommandForAddressIds, Exception: {0} ! ", exception.Message);
                BisLogger.Instance.WriteNormal(exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Passes a file upload to the back end after checking its size and extension. An unknown
        /// session is only logged, so the caller gets no fault. The size test admits fewer than
        /// 5*1024*1024+2 = 5,242,882 bytes, so at most 5,242,881. Lowercased names must end in
        /// "png", "html" or "htm". A refused file throws inside the try; the catch logs it again
        /// and throws a new FaultException with the same message. In both failure cases the closing
        /// trace is skipped.
        /// </summary>
        public void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier)
        {
            string id = OperationContext.Current.SessionId;
            WcfClientConnection connection = GetCurrentConnection();
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "SaveFileAsync, transactionId: {0}, fileName:{1}, size: {2} bytes, identifier: {3}", transactionId,
                                                                fileName, fileContent.Length, identifier);

                    //AMTRACING
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null, "WcfClientsManager ", "Save file",
                             Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier),
                                "File name", fileName),
                                "File size", fileContent.Length));
                    try
                    {
                        // Validate the file content and extension type

                        if ((fileContent.Length < (5 * 1024 * 1024) + 2) &&
                            (fileName.ToLower().EndsWith("png") ||
                             fileName.ToLower().EndsWith("html") ||
                             fileName.ToLower().EndsWith("htm")))
                        {
                            connection.ClientProxy.Documents.SaveFileAsync(transactionId, fileName, fileContent, identifier);
                        }
                        else
                        {
                            Bis.Core.BisLogger.Instance.WriteError("{0} | WcfClientsManager | SaveFile | {1} is not a valid file", connection.ClientComputer, fileName);
                            throw new FaultException(fileName + "  is not a valid file");
                        }
                    }
                    catch (Exception e)
                    {
                        Bis.Core.BisLogger.Instance.WriteError("{0} | WcfClientsManager | SaveFile | {1}", connection.ClientComputer, e.Message);
                        Bis.Core.BisLogger.Instance.WriteNormal(e.ToString());
                        throw new FaultException(e.Message);
                    }

                    //AMTRACING
                    Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(null, connection.ClientComputer, null, "WcfClientsManager ", "File saved",
                             Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)identifier),
                                "File name", fileName),
                                "File size", fileContent.Length));
                }
            }
            else
            {
                Bis.Core.BisLogger.Instance.WriteError("BisClientProxyWcfServer: SaveFile, unknown sessionid: {0}", id);
            }
        }

        /// <summary>
        /// Static cleanup used by OnClientClosed, Logoff and LogOffInactiveSession. It unsubscribes
        /// alarm messages if the connection subscribed, then logs off from the back end. Exceptions
        /// are logged and swallowed, so the caller still goes on to Shutdown and removal.
        /// </summary>
        private static void LogoffConnection(WcfClientConnection connection)
        {
            try
            {
                if (connection.AlarmMessagesSubscribed)
                {
                    connection.ClientProxy.AlarmMessages.UnsubscribeAlarmMessages();
                }
                connection.ClientProxy.Authentication.Logoff();
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteError("{0} | BisClientProxyWcfServer: LogoffConnection exception: {1}", connection.ClientComputer, exception.Message);
                BisLogger.Instance.WriteNormal(exception.ToString());
            }
        }

        /// <summary>
        /// Reads a local-machine registry value and returns true only if it exists and parses as a
        /// boolean string such as "True" or "false" (case-insensitive). A DWORD 1 becomes "1",
        /// which does not parse, so it counts as false. A missing key or value, an unparsable value
        /// or a read error all leave false, so the username-equals-password rule is on by default.
        /// </summary>
        private bool IsDisabledDefaultPasswordChange()
        {
            bool isDisabledDefaultPasswordChange = false;

            try
            {
                string path = @"SOFTWARE\Security Systems\Platform\ITSec";

                string key = @"DisableDefaultPasswordChange";

                using (Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    bool result;
                    if (rKey != null && (rKey.GetValue(key) != null) && bool.TryParse(Convert.ToString(rKey.GetValue(key)), out result))
                        isDisabledDefaultPasswordChange = Convert.ToBoolean(rKey.GetValue(key));
                }
            }

            catch (Exception ex)
            {
                BisLogger.Instance.WriteError(ex.Message);
            }

            return isDisabledDefaultPasswordChange;
        }

        /// <summary>
        /// Returns the back end's logon data for this session, or null when the session is unknown;
        /// it never throws for an unknown session. GetSystemInfo, GetLocationsForOperator and
        /// GetDetectorsByLinks call it for the permission name and divisions.
        /// </summary>
        public BisClientProxyInterfaces.LogonData.LogonData ReadLogonData()
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "ReadLogonData");
            string id = OperationContext.Current.SessionId;
            WcfClientConnection connection = GetCurrentConnection();
            BisClientProxyInterfaces.LogonData.LogonData logonData = null;
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                {
                    logonData = connection.ClientProxy.LogonData.ReadLogonData();
                    if (null != logonData)
                    {
                        WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0} divisions, PermissionId:{1}, PermissionName:{2}", logonData.Divisions.Length, logonData.PermissionId, logonData.PermissionName);
                    }
                    else
                    {
                        WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: null");
                    }
                }
            }
            else
            {
                BisLogger.Instance.WriteError("BisClientProxyWcfServer: ReadLogonData, unknown sessionid: {0}", id);
            }
            return logonData;
        }

        /// <summary>
        /// Copies the connections under the lock and shuts them down outside it, so a slow Shutdown
        /// never blocks other sessions' lookups. The entries themselves stay in the list.
        /// </summary>
        public static void Shutdown()
        {
            BisLogger.Instance.WriteNormal("BisClientProxyWcfServer.Shutdown !");
            IList<WcfClientConnection> connections;
            lock (_Connections)
            {
                connections = _Connections.Values.ToArray();
            }
            foreach (WcfClientConnection connection in connections)
            {
                connection.Shutdown();
            }
        }

        /// <summary>
        /// Loads the key once per instance on first use. .Result blocks this call until the
        /// asynchronous fetch finishes. Any failure, which .Result wraps in an AggregateException,
        /// is turned into a FaultException for the client.
        /// </summary>
        public string GetVAPIDKey()
        {
            string result = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(_VAPIDKey))
                {
                    VapidKeyManager vapidKeyManager = new VapidKeyManager();
                    _VAPIDKey = vapidKeyManager.GetVapidkey().Result;
                }
                result = _VAPIDKey;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("WCFServer: GetVAPIDKey, Exception: {0} ! ", exception.ToString());
                throw new FaultException("WCFServer: GetVAPIDKey, Exception: " + exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Stores the subscription in two places: in the subscription manager under _SessionId, and
        /// on the connection, where the expiry-warning and logoff paths read it. With no registered
        /// connection the dereference throws and the client gets a FaultException, but the manager
        /// call has already run by then.
        /// </summary>
        public bool EnablePushNotification(string subscription)
        {
            bool notificationStatus = false;

            try
            {
                NotificationSubscriptionManager notificationSubscriptionManager = new NotificationSubscriptionManager();
                notificationSubscriptionManager.AddNotificationSubscription(_SessionId, subscription);
                GetCurrentConnection().NotificationSubInfo = subscription;
                BisLogger.Instance.WriteNormal("WCFServer: PushNotification - Enabled");
                notificationStatus = true;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("WCFServer: Enable push notification, Exception: {0} ! ", exception.ToString());
                throw new FaultException("WCFServer: Enable push notification, Exception: " + exception.Message);
            }
            return notificationStatus;
        }

        /// <summary>
        /// Reverse of EnablePushNotification: clears both the stored subscription and the
        /// connection's copy, after which GetPushNotificationStatus reports false.
        /// </summary>
        public bool DisablePushNotification()
        {
            bool notificationStatus = false;

            try
            {
                NotificationSubscriptionManager notificationSubscriptionManager = new NotificationSubscriptionManager();
                notificationSubscriptionManager.RemoveNotificationSubscription(_SessionId);
                GetCurrentConnection().NotificationSubInfo = string.Empty;
                BisLogger.Instance.WriteNormal("WCFServer: PushNotification - Disabled");
                notificationStatus = true;
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("WCFServer: Disable push notification, Exception: {0} ! ", exception.ToString());
                throw new FaultException("WCFServer: Disable push notification, Exception: " + exception.Message);
            }
            return notificationStatus;
        }

        /// <summary>
        /// True when the current connection holds a non-empty subscription string. An unknown
        /// session throws, and the client receives it as a FaultException.
        /// </summary>
        public bool GetPushNotificationStatus()
        {
            bool result = false;
            try
            {
                result = !string.IsNullOrEmpty(GetCurrentConnection().NotificationSubInfo);
                BisLogger.Instance.WriteNormal("Returning PushNotificationStatus: {0}", result);
            }
            catch (Exception exception)
            {
                BisLogger.Instance.WriteNormal("WCFServer: GetPushNotificationStatus, Exception: {0} ! ", exception.ToString());
                throw new FaultException("WCFServer: GetPushNotificationStatus, Exception: " + exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns an empty SystemInfo when the session is unknown. IdleLogOutTime is now plus the
        /// remaining expiry seconds, so with 240 left it lies four minutes ahead. Only web-client
        /// counters are set and counted down by this class.
        /// </summary>
        public SystemInfo GetSystemInfo()
        {
            SystemInfo systemInfo = new SystemInfo();
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (null != currentConnection)
                {
                    BisClientProxyInterfaces.LogonData.LogonData logonData = ReadLogonData();

                    systemInfo.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    systemInfo.OperatorName = currentConnection.LoginOperatorName;
                    systemInfo.LogonDateTime = currentConnection.SessionLogonDateTime;
                    systemInfo.IdleLogOutTime = DateTime.Now.AddSeconds(currentConnection.SessionExpiryTime);
                    systemInfo.PermissionName = logonData.PermissionName;
                }
            }
            catch (Exception e)
            {
                BisLogger.Instance.WriteNormal("WCFServer: GetSystemInfo, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetSystemInfo, Exception" + e.Message);
            }
            return systemInfo;
        }

        /// <summary>
        /// Reads a file from one of two roots under the installation folder. Paths containing ".."
        /// are refused. A path starting with "\Logbook_Referenced_Docs\" in any case is resolved
        /// against the installation folder itself; every other path is resolved against its
        /// Runtime_Config subfolder. The full path is the root, a backslash and the given path.
        /// Faults raised here carry code 400 and are logged and rethrown; other errors become plain
        /// FaultExceptions.
        /// </summary>
        public byte[] GetFile(string filePath)
        {
            byte[] data = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetFile - Unknown session", new FaultCode(BAD_REQUEST));
                }
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new FaultException("WCFServer: GetFile - File path is empty", new FaultCode(BAD_REQUEST));
                }
                if (filePath.Contains(".."))
                {
                    throw new FaultException("WCFServer: GetFile - Invalid file path", new FaultCode(BAD_REQUEST));
                }
                string folderPath = RegistryHelper.GetInstallationPathFromRegistry();
                string referenceDocumentPath = @"\Logbook_Referenced_Docs\";
                if (!filePath.ToLower().StartsWith(referenceDocumentPath.ToLower()))
                {
                    folderPath = folderPath + RUNTIME_CONFIG;
                }
                if (!Directory.Exists(folderPath))
                {
                    throw new FaultException("WCFServer: GetFile - Folder '" + folderPath + "' not exist: ", new FaultCode(BAD_REQUEST));
                }
                string fullFilePath = folderPath + @"\" + filePath;
                if (!File.Exists(fullFilePath))
                {
                    throw new FaultException("WCFServer: GetFile - File '" + filePath + "' not exist: ", new FaultCode(BAD_REQUEST));
                }
                data = File.ReadAllBytes(fullFilePath);
            }
            catch (FaultException f)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(f.ToString());
                throw f;
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetFile, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetFile, Exception" + e.Message);
            }
            return data;
        }

        /// <summary>
        /// Reads the operator's divisions from the logon data and asks the back end for those
        /// divisions' location details under the operator's permission name. An operator with no
        /// divisions gets a 400 fault instead of an empty array.
        /// </summary>
        public LocationDetails[] GetLocationsForOperator()
        {
            LocationDetails[] locations = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetLocationsForOperator - Unknown session", new FaultCode(BAD_REQUEST));
                }
                BisClientProxyInterfaces.LogonData.LogonData logonData = ReadLogonData();
                if (logonData.Divisions.Length < 1)
                {
                    throw new FaultException("WCFServer: GetLocationsForOperator - No divisions assigned for the operator", new FaultCode(BAD_REQUEST));
                }
                // The identifiers keep the order of the Divisions array.
                List<string> divisionIdentifiers = logonData.Divisions.ToList().Select(x => x.Identifier).ToList();
                locations = currentConnection.ClientProxy.Entities.GetLocationDetails(divisionIdentifiers.ToArray(), logonData.PermissionName);
            }
            catch (FaultException fe)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(fe.ToString());
                throw fe;
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetLocationForOperator, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetLocationForOperator, Exception" + e.Message);
            }
            return locations;
        }

        /// <summary>
        /// Checks the session and the input, then passes the links and the operator's permission
        /// name to the back end. The permission name comes from a new ReadLogonData call each time.
        /// </summary>
        public Detector[] GetDetectorsByLinks(string[] links)
        {
            Detector[] detectors = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetDetectorsByLinks - Unknown session", new FaultCode(BAD_REQUEST));
                }
                if (links == null || links.Length == 0)
                {
                    throw new FaultException("WCFServer: GetDetectorsByLinks - links cannot be null or empty", new FaultCode(BAD_REQUEST));
                }
                BisClientProxyInterfaces.LogonData.LogonData logonData = ReadLogonData();

                detectors = currentConnection.ClientProxy.Entities.GetDetectorsByLinks(links, logonData.PermissionName);
            }
            catch (FaultException f)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(f.ToString());
                throw f;
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetDetectorsByLinks, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetDetectorsByLinks, Exception" + e.Message);
            }
            return detectors;
        }

        /// <summary>
        /// Same checks as GetDetectorsByLinks, but the back-end lookup takes no permission name and
        /// needs no logon data.
        /// </summary>
        public Detector[] GetDetectorsByAddresses(string[] addresses)
        {
            Detector[] detectors = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetDetectorsByAddresses - Unknown session", new FaultCode(BAD_REQUEST));
                }
                if (addresses == null || addresses.Length == 0)
                {
                    throw new FaultException("WCFServer: GetDetectorsByAddresses - address entires cannot be null or empty", new FaultCode(BAD_REQUEST));
                }
                detectors = currentConnection.ClientProxy.Entities.GetDetectorsByAddresses(addresses);
            }
            catch (FaultException f)
            {
                Bis.Core.BisLogger.Instance.WriteNormal(f.ToString());
                throw f;
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetDetectorsByAddresses, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetDetectorsByAddresses, Exception" + e.Message);
            }
            return detectors;
        }

        /// <summary>
        /// These XML getters have no separate FaultException handler. The unknown-session fault is
        /// caught by the general catch and thrown again as a new FaultException with the prefixed
        /// message and without the 400 code.
        /// </summary>
        public string GetAllDetectorTypesAsXml()
        {
            string xmlString = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetAllDetectorTypesAsXml - Unknown session", new FaultCode(BAD_REQUEST));
                }
                xmlString = currentConnection.ClientProxy.Entities.GetAllDetectorTypesAsXml();
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetAllDetectorTypesAsXml, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetAllDetectorTypesAsXml, Exception" + e.Message);
            }
            return xmlString;
        }

        /// <summary>
        /// Same pattern as GetAllDetectorTypesAsXml, for the state list.
        /// </summary>
        public string GetAllStateListAsXml()
        {
            string xmlString = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetAllStateListAsXml - Unknown session", new FaultCode(BAD_REQUEST));
                }
                xmlString = currentConnection.ClientProxy.Entities.GetAllStateListAsXml();
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetAllStateListAsXml, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetAllStateListAsXml, Exception" + e.Message);
            }
            return xmlString;
        }

        /// <summary>
        /// Same pattern as GetAllDetectorTypesAsXml, for all states.
        /// </summary>
        public string GetAllStatesAsXml()
        {
            string xmlString = null;
            try
            {
                WcfClientConnection currentConnection = GetCurrentConnection();
                if (currentConnection == null)
                {
                    throw new FaultException("WCFServer: GetAllStatesAsXml - Unknown session", new FaultCode(BAD_REQUEST));
                }
                xmlString = currentConnection.ClientProxy.Entities.GetAllStatesAsXml();
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetAllStatesAsXml, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetAllStatesAsXml, Exception" + e.Message);
            }
            return xmlString;
        }

        /// <summary>
        /// A null or empty id list returns an empty string at once, before any session check.
        /// Otherwise the ids are traced (at most ten), the session is checked and the call is
        /// passed on inside the ConnectionTimerStopperStarter block. Every error, including the
        /// unknown-session fault, is wrapped in a new FaultException.
        /// </summary>
        public string GetCommandsXMLForAddressIds(string[] addressIds)
        {
            string resultXmlString = null;
            try
            {
                if (addressIds == null || addressIds.Length == 0)
                {
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "GetCommandsXMLForAddressIds: Address id list is empty, unable to get commands XML");
                    resultXmlString = string.Empty;
                    return resultXmlString;
                }
                if (WcfTracer.Instance.IsActivated)
                {
                    string addressIdsText = string.Empty;
                    int number = 0;
                    foreach (string addressId in addressIds)
                    {
                        addressIdsText += string.Format("{0}, ", addressId);
                        if (10 == ++number)
                        {
                            addressIdsText += "...,";
                            break;
                        }
                    }
                    WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "GetCommandsXMLForAddressIds: {0} address ids, with address id: {1}", addressIds.Length,
                                                                addressIdsText);
                }

                WcfClientConnection connection = GetCurrentConnection();
                if (connection == null)
                {
                    throw new FaultException("WCFServer: GetCommandsXMLForAddressIds - Unknown session", new FaultCode(BAD_REQUEST));
                }

                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.States))
                {
                    resultXmlString = connection.ClientProxy.Entities.GetCommandsXMLForAddressIds(addressIds);
                }
                WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "    returned: {0}", resultXmlString);
            }
            catch (Exception e)
            {
                Bis.Core.BisLogger.Instance.WriteNormal("WCFServer: GetCommandsXMLForAddressIds, Exception: {0} ! ", e.ToString());
                throw new FaultException("WCFServer: GetCommandsXMLForAddressIds, Exception" + e.Message);
            }
            return resultXmlString;
        }
    }
}
