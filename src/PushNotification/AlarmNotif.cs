/*
 * Builds an alarm push notification from a supporting data array: element 0 is returned as the
 * subscription, and element 1 must be an AlarmMessageDetail whose line-condition priority, text
 * and location short name are formatted into the title and message of a JSON toast payload. The
 * API method name is read from application settings.
 */
using System;
using System.Configuration;
using Newtonsoft.Json.Linq;
using Ixdalin.BIS.AlarmMessageProcessingNet;
using Ixdalin.BIS.CommonRequirementsInterfaces.Data;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyWcfServer.PushNotification
{

    public class AlarmNotif : INotification
    {
        public object[] SupportingData { get; set; }

        public AlarmNotif(object[] data)
        {
            this.SupportingData = data;
        }

        public string GetApiMethod()
        {
            // Throws if the setting is absent, because the null result is dereferenced by
            // ToString.
            return ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB].ToString();
        }

        public string GetPayload()
        {
            // The cast throws if element 1 is not an AlarmMessageDetail, and an array shorter than
            // two throws on indexing.
            AlarmMessageDetail alarm = (AlarmMessageDetail)this.SupportingData[1];

            dynamic toastPayload = new JObject();
            toastPayload.notificationType = NotificationFactory.NotificationType.ALARM.ToString();
            toastPayload.title = string.Format(Resource.NOTIF_ALARM_TITLE, ((ILineConditionExtended)alarm.AlarmMessage.AlarmLineCondition).Priority);
            toastPayload.message = string.Format(Resource.NOTIF_ALARM_MSG, ((ILineConditionExtended)alarm.AlarmMessage.AlarmLineCondition).Text, alarm.AlarmMessage.Location.ShortName);
            // The data array holds the alarm's change time, then its identifier.
            toastPayload.data = new JArray() { alarm.TimeChanged, alarm.AlarmMessage.Identifier };
            toastPayload.notificationTime = DateTime.Now;
            return toastPayload.ToString();
        }
        
        public object GetSubscription()
        {
            return this.SupportingData[0];
        }
    }
}
