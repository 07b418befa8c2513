namespace BisClientProxyWcfServer.PushNotification
{
    /// <summary>
    /// Description: constants for push notification
    /// </summary>
    public class NotificationDeclares
    {
       /// <summary>
       /// Scheme for the Authorization header that GetHttpClient puts on every push request.
       /// </summary>
       public const string NOTIF_BEARER_HDR = "Bearer";
       /// <summary>
       /// Media type of the JSON POST body.
       /// </summary>
       public const string NOTIF_CONTENT_TYPE = "application/json";
       /// <summary>
       /// Set the boolean flag as true to enable client session expiring warning notification
       /// set the boolean flag as false to disable client session expiring warning notification.
       /// </summary>
       public const string APP_CONF_SSN_EXPIRATION_WAR_NOTIF = "SessionExpirationWarNotif";
       /// <summary>
       /// Appended to the AppDomain base directory with no separator added.
       /// </summary>
       public const string NOTIFICATION_SUBSCRIPTION_FILE_LOCATION = "Subscriptions.store";
       /// <summary>
       /// Also names the data protection application. Changing it makes an existing
       /// Subscriptions.store unreadable.
       /// </summary>
       public const string APP_NAME = "BISClientProxy";
       
       /// <summary>
       /// Push notification service URL for sending notification
       /// </summary>
       public const string APP_CONF_PNS_SEND_PUSH_NOTIFICATION = "PNServiceURLSendPushNotification";

       // push notification service section
       public const string APP_CONF_PNS_SERVICE_URL = "PNServiceURL";
       /// <summary>
       /// Keys below are appSettings names. Their values are appended to the PNServiceURL value to
       /// form the endpoint.
       /// </summary>
       public const string APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB = "PNSActnnMthdSendNotifBySub";
       /// <summary>
       /// Push notification service action method for sending Send notification to all user subscription
       /// </summary>
       public const string APP_CONF_PNS_ACT_MTHD_SEND_NOTIF_BY_SUB_LIST = "PNSActnMthdSendNotifBySubList";
       /// <summary>
       ///  Push notification service action method for for getting vapid token
       /// </summary>
       public const string APP_CONF_PNS_ACT_MTHD_GET_VAPID = "PNSActnMthdGetVapid";
       public const string NOTIFICATION_VAPID_FILE_LOCATION = "Vapid.store";
     
    }
}
