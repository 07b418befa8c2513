/*
 * Builds the token-expired push notification. The payload is a JSON object with the type name,
 * resource title and message, and the current local time. It goes to whatever object the caller
 * put first in the supporting data, through the API method named in app settings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;

namespace BisClientProxyWcfServer.PushNotification
{
    public class TokenExpiredNotif : INotification
    {
        public object[] SupportingData { get; set; }

        public TokenExpiredNotif(object[] data)
        {
            SupportingData = data;
        }

        public string GetApiMethod()
        {
            // Throws if the app setting is missing, because ToString is called on a null value.
            return ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB].ToString();
        }

        public string GetPayload()
        {
            // One timestamp is read and reused, so the data array and notificationTime always
            // match.
            DateTime timeNow = DateTime.Now;
            dynamic data = new JObject();
            data.notificationType = NotificationFactory.NotificationType.TOKEN_EXPIRED.ToString();
            data.title = Resource.NOTIF_TOKN_EXP_TITLE;
            data.message = Resource.NOTIF_TOKN_EXP_MSG;
            data.data = new JArray {
                timeNow
            };
            data.notificationTime = timeNow;

            return data.ToString();
        }

        public object GetSubscription()
        {
            // The caller must pass the subscription as the first element; a null or empty array
            // throws here.
            return SupportingData[0];
        }
    }
}
