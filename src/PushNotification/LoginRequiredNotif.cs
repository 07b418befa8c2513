using System;
using Newtonsoft.Json.Linq;
using System.Configuration;

namespace BisClientProxyWcfServer.PushNotification
{
    /// <summary>
    /// Description: notification for login required
    /// </summary>
    public class LoginRequiredNotif : INotification
    {
        /// <summary>
        /// Supported data for this notification is NULL
        /// </summary>
        public object[] SupportingData { get; set; }

        /// <summary>
        /// API method to call when the notification needs to be sent 
        /// </summary>
        /// <returns></returns>
        public string GetApiMethod()
        {
            // for time being its implemented with send notification to all subscriber
            return ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB_LIST].ToString();
        }

        /// <summary>
        /// Creates notification payload JSON
        /// </summary>
        /// <returns></returns>
        public string GetPayload()
        {
            // Captured once so the data array entry and the notificationTime field carry the same
            // local timestamp.
            DateTime notificationTime = System.DateTime.Now;
            dynamic payload = new JObject();
            payload.notificationType = NotificationFactory.NotificationType.LOGIN_REQUIRED.ToString(); 
            payload.title = Resource.NOTIF_LOG_REQ_TITLE;
            payload.message = Resource.NOTIF_LOG_REQ_MSG;
            payload.data = new JArray { notificationTime };
            payload.notificationTime = notificationTime;           
            return payload.ToString();
        }

        /// <summary>
        /// Get the subscribed session id to send notification.
        /// this method will returns single subscription saved so far as "LoginRequired" time will have single session id 
        /// </summary>
        /// <returns></returns>
        public object GetSubscription()
        {
            // Sends every stored subscription value, not one session. GetAllSubscription returns
            // null rather than an empty array when the store is missing or empty.
            return JArray.FromObject(new NotificationSubscriptionManager().GetAllSubscription());
        }      
    }
}
