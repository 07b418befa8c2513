/*
 * Sends one push notification of a requested type. It gets a token, asks NotificationFactory for
 * the matching INotification, and builds a JSON body from that notification's subscriptions and
 * payload plus VAPID details. The body is posted with a bearer-authorized HttpClient to the
 * configured service URL joined with the notification's API method. Every failure is logged rather
 * than thrown, and the caller only sees true or false.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using BisClientProxyInterfaces;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Configuration;
using BisClientProxyWcfServer.PushNotification;
using System.Net.Http.Headers;
using System.Net;
using BisBase.Core;

namespace BisClientProxyWcfServer.PushNotification
{
    /// <summary>
    /// Manage the push notification server connection ,sending message
    /// </summary>
    public class PushNotificationService
    {
        /// <summary>
        /// timeout in second to send notififcation
        /// </summary>
        static readonly int connectionTimeout = 30;// in seconds
        
        /// <summary>
        /// send notification by type by creating an instance of http post 
        /// added wcf tracer also for addional tracing
        /// </summary>
        /// <param name="notificationType"></param>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public static async Task<bool> SendNotification(NotificationFactory.NotificationType notificationType, params object[] paramList)
        {
            // isSent becomes true only on a success status code, so no token, an unknown type, an
            // error status and any exception all return false.
            bool isSent = false;
            try
            {
                // push notification service token
                string token =await PushService.GetToken();
                // A missing PNServiceURL setting makes ToString throw here, which lands in the
                // catch below and yields false.
                string pnApiUrl = BisBase.Core.Declares.GetFormattedUrl(ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_SERVICE_URL].ToString());
               
                // A null token and an empty token both count as unavailable.
                if (token != null && token != string.Empty) 
                {
                  // The factory returns null for types it cannot build, and the else branch logs
                  // that case.
                  INotification notification = NotificationFactory.GetNotification(notificationType, paramList);
                    if (notification != null) 
                    {
                         
                        using HttpClient pushNotificationHttpClient = PushNotificationService.GetHttpClient(token);
                        // use json to animously tranfer data as its integarted within http protocol
                        dynamic jsonParam = new JObject();
                        // The request body always has three properties: SubscriptionData,
                        // MessagepayLoad (the payload already serialized to a JSON string) and
                        // VapidDetails.
                        jsonParam.SubscriptionData = notification.GetSubscription();
                        jsonParam.MessagepayLoad = notification.GetPayload();
                        jsonParam.VapidDetails = await new VapidKeyManager().GetVapidDetails();
                        // httpc content
                        StringContent httpContent = new StringContent(jsonParam.ToString(), Encoding.UTF8, NotificationDeclares.NOTIF_CONTENT_TYPE);
                        
                        // The configured method name is appended directly to the formatted base
                        // URL, with no separator added here.
                        string endpoint = pnApiUrl + notification.GetApiMethod();
                        WcfTracer.Instance.Trace("SC Connecting to PushNotificationService endpoint - " + endpoint);
                        // Only the message payload is traced; subscription data and VAPID details
                        // stay out of the trace.
                        WcfTracer.Instance.Trace(string.Format("SC Connecting to PushNotificationService jsonParam - {0}", jsonParam.MessagepayLoad.ToString()));

                        using HttpResponseMessage response = await pushNotificationHttpClient.PostAsync(endpoint, httpContent);
                        WcfTracer.Instance.Trace(String.Format("SC SendNotification notificationType: {0} response statuscode {1}, IsSuccess: {2}, endpoint: {3} ", notificationType, response.StatusCode, response.IsSuccessStatusCode, endpoint));
                        // A non-success status is logged and reported as false rather than raised
                        // as an exception.
                        if (!response.IsSuccessStatusCode)
                        {
                            Bis.Core.BisLogger.Instance.WriteError(string.Format("SC send notification not success for notification type: {0}", notificationType));
                        }
                        else
                        {
                            isSent = true;
                        }
                    }
                    else 
                    {
                        Bis.Core.BisLogger.Instance.WriteError("SC Notification type is not configured");
                    }
                }
                else
                {
                    Bis.Core.BisLogger.Instance.WriteError("SC  token is not available, cannot connect to PushNotificationService - {0}", pnApiUrl);
                }
            }
            catch (Exception svex)
            {
                // Any exception, including a request cancelled by the 30-second client timeout, is
                // logged with its full text and not rethrown.
                Bis.Core.BisLogger.Instance.WriteError("SC SendNotification error: " + svex.ToString());
            }
            return isSent;
        }

        /// <summary>
        /// get http client
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        static HttpClient GetHttpClient(string token) 
        {

            // A new client is created for each call and disposed by the using declaration in
            // SendNotification. For example, connectionTimeout 30 gives TimeSpan(0, 0, 30), and
            // the Bearer header goes on every request.
            HttpClient httpClient = new HttpClient() { 
                                                        Timeout = new TimeSpan(0, 0, PushNotificationService.connectionTimeout) ,
                                                        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue(NotificationDeclares.NOTIF_BEARER_HDR, token) }
                                                       };

            return httpClient;
        }


    }
}
