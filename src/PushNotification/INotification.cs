/*
 * Contract a notification meets: payload string, target subscription, API method name and
 * supporting data.
 */
namespace BisClientProxyWcfServer.PushNotification
{
    public interface INotification
    {
        object[] SupportingData { get; set; }

        string GetPayload();

        object GetSubscription();

        string GetApiMethod();
    }
}
