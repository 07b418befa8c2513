/*
 * Builds a notification that BIS has stopped, using fixed resource texts for the title and message
 * and the current local time. Only element 0 of the supporting data is read, and it is returned as
 * the subscription.
 */
using System;
using System.Configuration;

using Newtonsoft.Json.Linq;

namespace BisClientProxyWcfServer.PushNotification
{
    public class BisStoppedNotif : INotification
    {
        public object[] SupportingData { get; set; }

        public BisStoppedNotif(object[] data)
        {
            this.SupportingData = data;
        }

        public string GetApiMethod()
        {
            return ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB].ToString();
        }

        public string GetPayload()
        {
            // The time is read once, so data and notificationTime carry the same value.
            DateTime now = DateTime.Now;
            dynamic toastPayload = new JObject();
            toastPayload.notificationType = NotificationFactory.NotificationType.BIS_STOPPED.ToString();
            toastPayload.title = Resource.NOTIF_BIS_STOP_TITLE;
            toastPayload.message = Resource.NOTIF_BIS_STOP_MSG;
            toastPayload.data = new JArray() { now };
            toastPayload.notificationTime = now;

            return toastPayload.ToString();
        }
        public object GetSubscription()
        {
            return this.SupportingData[0];
        }
    }
}
