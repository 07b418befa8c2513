/*
 * Exercises the program's push, hub and token behaviour through the shared fixture. Tests drive
 * the program over WCF, through static members of PushService, or by reflection on private static
 * fields, then wait for the lines that StandInServers prints about hub calls and push requests.
 * Several tests take a Mark before acting, so that lines from startup or earlier tests cannot
 * satisfy them. Tests that swap the private token restore it in finally, because the program and
 * all later tests share it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BisClientProxyWcfServer.PushNotification;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace BisClientProxyWcfServer.Tests
{
    [Collection("Program")]
    public class SmartClientTests
    {
        private readonly StandInServers _Servers;

        public SmartClientTests(ProgramFixture fixture)
        {
            _Servers = fixture.Servers;
        }

        [Fact]
        public void StartConnectsTheHubAndSendsLoginRequiredToEarlierSubscriptions()
        {
            _Servers.WaitForLine(line => line.StartsWith("ID token issued to <client-id>"));
            _Servers.WaitForLine(line => line == "HUB program connected, IsReconnect False");
            _Servers.WaitForLine(line => line.StartsWith("PUSH SendNotificationBySubscriptionList") && line.Contains("earlier-subscription") && line.Contains("LOGIN_REQUIRED"));
            Assert.False(new NotificationSubscriptionManager().GetNotificationSubscriptionListFromFile().ContainsKey("earlier-session"));
        }

        [Fact]
        public void AlarmsOfAWebClientGoToTheHubAndItsPushSubscription()
        {
            using (var commander = AlarmMessagesTests.Subscribed("manager", "M4nager#Bis"))
            using (var web = new TestClient())
            {
                string session = web.WebLogon();
                web.Proxy.EnablePushNotification("subscription-alarm");
                web.Alarms.SubscribeAlarmMessages(session);
                uint identifier = AlarmMessagesTests.RaiseAlarm(commander).Identifier;
                // Matching on the identifier followed by a comma keeps identifier 12 from matching
                // a line about 123.
                _Servers.WaitForLine(line => line.StartsWith("HUB AlarmStateChange") && line.Contains(session) && line.Contains("\"identifier\":" + identifier + ","));
                _Servers.WaitForLine(line => line.StartsWith("PUSH SendNotificationBySubscription ") && line.Contains("subscription-alarm") && line.Contains("ALARM"));

                web.Alarms.AcceptAlarmMessageAsync(identifier, "127.0.0.1");
                // Exact hub arguments: the session, the identifier and true for accepted.
                _Servers.WaitForLine(line => line == "HUB AlarmMessageAcceptConfirmed [\"" + session + "\"," + identifier + ",true]");
                web.Alarms.DeleteAlarmMessagesAsync(new[] { identifier }, 77);
                // The transaction id 77 passed to DeleteAlarmMessagesAsync comes back with an
                // empty string for the messages not deleted.
                _Servers.WaitForLine(line => line == "HUB AlarmMessageDeleteConfirmed [\"" + session + "\",77,\"\"]");
            }
        }

        [Fact]
        public void VapidKeyAndPushSubscriptionAreKeptProtected()
        {
            using (var web = new TestClient())
            {
                string session = web.WebLogon();
                // No details from the push service (a token that it refuses) and none stored: no key
                FieldInfo token = typeof(PushService).GetField("token", BindingFlags.NonPublic | BindingFlags.Static);
                object issued = token.GetValue(null);
                typeof(VapidKeyManager).GetField("_vapidDetails", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "Vapid.store");
                token.SetValue(null, "not-issued");
                try
                {
                    Assert.Null(web.Proxy.GetVAPIDKey());
                }
                finally
                {
                    // Restored in finally, so the program and later tests keep a token the servers
                    // accept.
                    token.SetValue(null, issued);
                }
                // With the issued token back and nothing cached, the key is fetched anew; the
                // servers log the key they handed out, and the store file must not contain it as
                // plain text.
                string publicKey = web.Proxy.GetVAPIDKey();
                _Servers.WaitForLine(line => line == "PUSH VAPID public key " + publicKey);
                Assert.DoesNotContain(publicKey, File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Vapid.store"));

                Assert.True(web.Proxy.EnablePushNotification("subscription-kept"));
                Assert.True(web.Proxy.GetPushNotificationStatus());
                Assert.Equal("subscription-kept", new NotificationSubscriptionManager().GetNotificationSubscriptionListFromFile()[session]);
                // The subscription is readable through the manager, yet must not appear as plain
                // text in Subscriptions.store.
                Assert.DoesNotContain("subscription-kept", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Subscriptions.store"));
                Assert.True(web.Proxy.DisablePushNotification());
                Assert.False(web.Proxy.GetPushNotificationStatus());
                Assert.False(new NotificationSubscriptionManager().GetNotificationSubscriptionListFromFile().ContainsKey(session));
            }
        }

        [Fact]
        public void ExpiringSessionIsWarnedThenExpiredAndItsSubscriptionRemoved()
        {
            using (var web = new TestClient())
            {
                // A 12-second session; each wait allows 20 s, so the warning and then the expiry
                // must each arrive within 20 s of the previous step.
                string session = web.WebLogon(12);
                web.Proxy.EnablePushNotification("subscription-expiring");
                _Servers.WaitForLine(line => line.Contains("subscription-expiring") && line.Contains("TOKEN_EXPIRY_WARNING"), seconds: 20);
                _Servers.WaitForLine(line => line.Contains("subscription-expiring") && line.Contains("TOKEN_EXPIRED"), seconds: 20);
                Assert.True(ProgramFixture.LoggedOff(session, 5));
                // Gives the removal of the subscription time to reach the file after the
                // connection is gone.
                Thread.Sleep(1000);
                Assert.False(new NotificationSubscriptionManager().GetNotificationSubscriptionListFromFile().ContainsKey(session));
            }
        }

        [Fact]
        public void ProgramStopIsSentToTheHub()
        {
            // Only lines written after this point count, so an identical line from another test
            // cannot pass this one.
            int mark = _Servers.Mark;
            PushService.SendLogOffOnWCFShutdownToHub().Wait();
            _Servers.WaitForLine(line => line == "HUB LogOffOnWCFShutdown []", mark);
        }

        [Fact]
        public void TokenRenewalReconnectsAndLogsOffSessionsGoneFromTheHub()
        {
            using (var web = new TestClient())
            {
                string session = web.WebLogon();
                int mark = _Servers.Mark;
                // Awaited directly; the test expects a reconnect with IsReconnect True and then
                // the logoff of this web session, which never joined the hub.
                PushService.CheckExpirationAndReconnect(100000).Wait();
                _Servers.WaitForLine(line => line == "HUB program connected, IsReconnect True", mark);
                _Servers.WaitForLine(line => line == "HUB program left", mark);
                Assert.True(ProgramFixture.LoggedOff(session, 10));
            }
        }

        [Fact]
        public void ClosedHubConnectionIsReconnected()
        {
            // Restarting the servers drops the program's hub connection; Mark is taken between
            // Stop and Start, so only lines written after the restart are searched.
            _Servers.Stop();
            int mark = _Servers.Mark;
            _Servers.Start();
            // Senders that find the connection closed at the same time open one new connection
            Task.WaitAll(Enumerable.Range(1, 4).Select(i => PushService.AlarmMessageDeleteConfirmedToHub("closed-test", (uint)i, "")).ToArray());
            _Servers.WaitForLine(line => line == "HUB program connected, IsReconnect True", mark, 30);
            // Waits 2 s more so any second connection would have been logged, then requires
            // exactly one connect line since the mark.
            Thread.Sleep(2000);
            Assert.Single(_Servers.Lines(mark), line => line.StartsWith("HUB program connected"));
        }

        [Fact]
        public void SmartClientLeavingTheHubIsLoggedOff()
        {
            using (var web = new TestClient())
            {
                string session = web.WebLogon();
                // The smart client connects with the program's own token, which the servers
                // accept.
                string token = PushService.GetToken().Result;
                HubConnection smartClient = new HubConnectionBuilder()
                    .WithUrl("http://localhost:5080/RealTimeService?sessionId=" + Uri.EscapeDataString(session), options => options.AccessTokenProvider = () => Task.FromResult(token))
                    .Build();
                smartClient.StartAsync().Wait();
                _Servers.WaitForLine(line => line == "HUB smart client connected, session " + session);
                // While the smart client is connected the program must still hold the session;
                // after it stops, the session must end within 10 s.
                Assert.NotNull(ClientProxyService.GetSessionIdConnection(session));
                smartClient.StopAsync().Wait();
                Assert.True(ProgramFixture.LoggedOff(session, 10));
            }
        }

        [Fact]
        public void WarningTimeIsThePercentageOfTheSession()
        {
            using (var web = new TestClient())
            {
                string session = web.WebLogon(100);
                // A 100-second session gives a warning time of 20, that is 20 percent.
                Assert.Equal(20, ClientProxyService.GetSessionIdConnection(session).SessionExpiryWarningTime);
                // Logs off explicitly so the session does not linger until its 100 s run out.
                web.Proxy.LogoffInternalClient();
            }
        }

        [Fact]
        public void OnlyAlarmsNewerThanTheLastRefreshArePushed()
        {
            // Built directly, without a WCF channel, so its alarm callback can be called with
            // chosen times against a last refresh of now.
            var connection = new WcfClientConnection(BisClientProxyFactory.Factory.CreateNewClient("test"), null, "alarm-time-rule", "test")
            {
                IsWebClient = true,
                SessionLastRefreshDateTime = DateTime.Now
            };
            var message = new AlarmMessage
            {
                Identifier = 9000,
                AlarmDetector = new Detector { FullName = "Test.Detector" },
                AlarmLineCondition = new LineCondition { Priority = 1, Text = "Fire alarm" },
                Location = new LocationDetails { ShortName = "T" }
            };
            connection.NotificationSubInfo = "subscription-old-alarm";
            // The alarm time is a minute before the last refresh; the test expects this one not to
            // be pushed.
            connection.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.New, message, DateTime.Now.AddMinutes(-1), "operator", null);
            connection.NotificationSubInfo = "subscription-new-alarm";
            // One second after the refresh, this one is expected to be pushed; NotificationSubInfo
            // changes between the calls so each push can be told apart in the servers' lines.
            connection.OnAlarmMessageStateChanged(EAlarmMessageState.New, EAlarmMessageState.New, message, DateTime.Now.AddSeconds(1), "operator", null);
            _Servers.WaitForLine(line => line.Contains("subscription-new-alarm"));
            // Waits only 1 s for the older alarm, since the newer one has already arrived by then.
            Assert.Throws<TimeoutException>(() => _Servers.WaitForLine(line => line.Contains("subscription-old-alarm"), seconds: 1));
            connection.Shutdown();
        }

        [Fact]
        public async Task RefusedNotificationCountsAsNotSent()
        {
            // An empty subscription is expected to count as not sent.
            Assert.False(await PushNotificationService.SendNotification(NotificationFactory.NotificationType.TOKEN_EXPIRED, ""));
            // A token that the Id service did not issue is refused (401)
            FieldInfo token = typeof(PushService).GetField("token", BindingFlags.NonPublic | BindingFlags.Static);
            object issued = token.GetValue(null);
            token.SetValue(null, "not-issued");
            try
            {
                Assert.False(await PushNotificationService.SendNotification(NotificationFactory.NotificationType.TOKEN_EXPIRED, "subscription-refused"));
            }
            finally
            {
                token.SetValue(null, issued);
            }
            // With the issued token restored, a normal subscription is sent.
            Assert.True(await PushNotificationService.SendNotification(NotificationFactory.NotificationType.TOKEN_EXPIRED, "subscription-sent"));
        }

        [Fact]
        public void SubscriptionManagerAddsRemovesAndDeletesAll()
        {
            var manager = new NotificationSubscriptionManager();
            Assert.True(manager.AddNotificationSubscription("session-a", "subscription-a"));
            // A second subscription for a session that already has one is refused, and the first
            // one is kept.
            Assert.False(manager.AddNotificationSubscription("session-a", "subscription-b"));
            Assert.Contains("subscription-a", manager.GetAllSubscription());
            Assert.True(manager.RemoveNotificationSubscription("session-a"));
            // Removing twice: only the first call finds the session.
            Assert.False(manager.RemoveNotificationSubscription("session-a"));
            manager.AddNotificationSubscription("session-b", "subscription-b");
            manager.DeleteAllSubscription();
            Assert.False(manager.IsSubscriptionExists());
            // Sessions that subscribe at the same time all keep their subscription
            Parallel.For(0, 8, i => new NotificationSubscriptionManager().AddNotificationSubscription("session-" + i, "subscription-" + i));
            Assert.Equal(8, manager.GetNotificationSubscriptionListFromFile().Count);
            // and the subscriptions stored stay readable while others are written
            Parallel.For(0, 200, i =>
            {
                // Even indexes write and odd ones read; session-0 from the step before must be
                // found by every read made during the writes.
                if (i % 2 == 0)
                    new NotificationSubscriptionManager().AddNotificationSubscription("session-more-" + i, "subscription-more");
                else
                    Assert.True(new NotificationSubscriptionManager().GetNotificationSubscriptionListFromFile().ContainsKey("session-0"));
            });
            // Clears the file so later tests start with no subscriptions.
            manager.DeleteAllSubscription();
        }
    }
}
