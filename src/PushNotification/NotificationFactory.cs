/*
 * Maps a notification type to its INotification implementation. The supporting data array is
 * passed to every type except LOGIN_REQUIRED, whose object is built without it.
 */
namespace BisClientProxyWcfServer.PushNotification
{
    public class NotificationFactory
    {
        // Create notification type available for the BIS
        public enum NotificationType
        {
            /// <summary>
            /// The member names, via ToString, are written as notificationType into the JSON
            /// payloads, so renaming a member changes what receivers see.
            /// </summary>
            ALARM = 0,
            LOGIN_REQUIRED,
            BIS_STOPPED,
            TOKEN_EXPIRY_WARNING,
            TOKEN_EXPIRED
        }

        /// <summary>
        /// Returns null for a value that matches no case, such as an integer 7 cast to
        /// NotificationType; no exception is raised here.
        /// </summary>
        public static INotification GetNotification(NotificationType notificationType, object[] SupportingData)
        {
            INotification notification = null;

            switch (notificationType)
            {
                case NotificationType.LOGIN_REQUIRED:
                    notification = new LoginRequiredNotif();
                    break;
                case NotificationType.BIS_STOPPED:
                    notification = new BisStoppedNotif(SupportingData);
                    break;
                case NotificationType.TOKEN_EXPIRY_WARNING:
                    notification = new TokenExpiryWarningNotif(SupportingData);
                    break;
                case NotificationType.TOKEN_EXPIRED:
                    notification = new TokenExpiredNotif(SupportingData);
                    break;
                case NotificationType.ALARM:
                    notification = new AlarmNotif(SupportingData);
                    break;
            }

            return notification;
        }
    }
}
