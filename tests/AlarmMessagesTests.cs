/*
 * Tests the alarm endpoint. One client logs on at the client proxy, and a client then subscribes
 * at the alarm endpoint with the session that logon returned. Alarms are raised by sending the
 * Test command to address 1.1.1. The tests wait for OnAlarmMessageStateChanged callbacks and read
 * their arguments by position, as in IAlarmMessageCallbacks: [1] new state, [2] message, [3] time
 * changed, [4] user, [5] authorization group. The class belongs to the Program collection, so
 * xUnit runs it one test at a time with the other classes of that collection, all sharing one
 * running program.
 */
using System;
using System.IO;
using System.Linq;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

namespace BisClientProxyWcfServer.Tests
{
    [Collection("Program")]
    public class AlarmMessagesTests
    {
        /// <summary>A desktop client logged on at the client proxy endpoint and subscribed at the alarm endpoint.</summary>
        internal static TestClient Subscribed(string username = "operator", string password = "Secur1ty!")
        {
            var client = new TestClient();
            // The logon result is used only for its WcfSession, so one TestClient receives both
            // the logon callbacks and the alarm callbacks; the caller owns and disposes it.
            client.Alarms.SubscribeAlarmMessages(client.Logon(username, password).WcfSession);
            return client;
        }

        private static object[] StateChange(TestClient client, EAlarmMessageState newState, uint identifier)
        {
            // Only a change to newState on the message with this identifier matches, so changes of
            // other messages, such as those already open at subscription, are not taken; all six
            // callback arguments are returned.
            return client.WaitFor("OnAlarmMessageStateChanged", a => (EAlarmMessageState)a[1] == newState && ((AlarmMessage)a[2]).Identifier == identifier);
        }

        /// <summary>A command that puts a detector into an alarm state raises a new alarm message.</summary>
        internal static AlarmMessage RaiseAlarm(TestClient client, TestClient subscriber = null)
        {
            // Taken before the command, so that a New change raised earlier, such as for a message
            // already open when subscribing, is not mistaken for this alarm.
            DateTime before = DateTime.Now;
            Assert.True(client.Proxy.ExecuteCommandForAddressIds(new[] { "1.1.1" }, "<Command Name=\"Test\"/>"));
            // The change is awaited on the subscriber when one is given, since the client that
            // sent the command may not be subscribed itself.
            object[] change = (subscriber ?? client).WaitFor("OnAlarmMessageStateChanged", a => (EAlarmMessageState)a[1] == EAlarmMessageState.New && (DateTime)a[3] >= before);
            var message = (AlarmMessage)change[2];
            // The message must arrive with its line condition and location filled in, not just its
            // identifier.
            Assert.Equal("Fire alarm", message.AlarmLineCondition.Text);
            Assert.Equal("HQ-0", message.Location.ShortName);
            return message;
        }

        [Fact]
        public void SubscriberGetsOpenMessagesChangesAndPings()
        {
            using (var logon = new TestClient())
            using (var alarms = new TestClient())
            {
                // The logon runs on one channel and the subscription on another, so a subscription
                // works with a session created elsewhere.
                string session = logon.Logon("operator", "Secur1ty!").WcfSession;
                alarms.Alarms.SubscribeAlarmMessages(session);
                // WaitFor is called twice; of the first two changes received after subscribing,
                // one must belong to the already open message 1.
                Assert.Contains(1u, Enumerable.Range(0, 2).Select(i => ((AlarmMessage)alarms.WaitFor("OnAlarmMessageStateChanged")[2]).Identifier));
                RaiseAlarm(logon, alarms);

                // After unsubscribing, a newly raised alarm must not reach this client within 2
                // seconds.
                alarms.Alarms.UnsubscribeAlarmMessages();
                Assert.True(logon.Proxy.ExecuteCommandForAddressIds(new[] { "1.1.1" }, "<Command Name=\"Test\"/>"));
                Assert.Throws<TimeoutException>(() => alarms.WaitFor("OnAlarmMessageStateChanged", seconds: 2));
                // Last: under Mono the answer to a two-way callback is not matched to it, and the next request on that channel is taken for it.
                alarms.WaitFor("OnPing", seconds: 15);
            }
        }

        [Fact]
        public void UnknownSessionSubscribesNothing()
        {
            using (var other = Subscribed())
            using (var client = new TestClient())
            {
                // Subscribing with a session that no logon produced raises no fault; the client
                // just receives nothing afterwards.
                client.Alarms.SubscribeAlarmMessages("unknown");
                // This client accepts another client's alarm, yet even the change its own call
                // causes must not come back to it.
                client.Alarms.AcceptAlarmMessageAsync(RaiseAlarm(other).Identifier, "127.0.0.1");
                Assert.Throws<TimeoutException>(() => client.WaitFor("OnAlarmMessageStateChanged", seconds: 2));
                // The channel stays usable after the unknown session: Ping still answers true.
                Assert.True(client.Alarms.Ping(1));
            }
        }

        [Fact]
        public void AcceptIsSeenByEverySubscriberAndConfirmed()
        {
            using (var caller = Subscribed())
            using (var other = Subscribed("manager", "M4nager#Bis"))
            {
                uint identifier = RaiseAlarm(caller).Identifier;
                // Accepting is asynchronous: the other subscriber sees an Accepted change naming
                // the accepting user, and the caller gets a confirmation with the identifier and
                // true.
                caller.Alarms.AcceptAlarmMessageAsync(identifier, "127.0.0.1");
                Assert.Equal("operator", StateChange(other, EAlarmMessageState.Accepted, identifier)[4]);
                Assert.Equal(new object[] { identifier, true }, caller.WaitFor("OnAlarmMessageAcceptConfirmed"));
                // An identifier with no message is confirmed with false rather than answered with
                // a fault.
                caller.Alarms.AcceptAlarmMessageAsync(999, "127.0.0.1");
                Assert.Equal(new object[] { 999u, false }, caller.WaitFor("OnAlarmMessageAcceptConfirmed"));
            }
        }

        [Fact]
        public void DeleteConfirmsTheMessagesNotDeleted()
        {
            using (var caller = Subscribed())
            using (var other = Subscribed("manager", "M4nager#Bis"))
            {
                uint identifier = RaiseAlarm(caller).Identifier;
                // Transaction 42 asks to delete the raised message and 999. The confirmation
                // returns 42 together with the identifiers not deleted, written as the string
                // "999".
                caller.Alarms.DeleteAlarmMessagesAsync(new[] { identifier, 999u }, 42);
                StateChange(other, EAlarmMessageState.Deleted, identifier);
                Assert.Equal(new object[] { 42u, "999" }, caller.WaitFor("OnAlarmMessagesDeleteConfirmed"));
            }
        }

        [Fact]
        public void FreeWorkflowAndDeleteAcceptedChangeTheState()
        {
            using (var caller = Subscribed())
            using (var other = Subscribed("manager", "M4nager#Bis"))
            {
                AlarmMessage message = RaiseAlarm(caller);
                // Setting a workflow gives the state WorkFlow, with the given group as
                // authorization group in argument 5. Freeing the message brings it back to
                // Accepted, and deleting the accepted message gives Deleted.
                caller.Alarms.SetAlarmMessageToWorkflow(message, "Firefighters");
                Assert.Equal("Firefighters", StateChange(other, EAlarmMessageState.WorkFlow, message.Identifier)[5]);
                caller.Alarms.FreeAlarmMessage(message.Identifier);
                StateChange(other, EAlarmMessageState.Accepted, message.Identifier);
                caller.Alarms.DeleteAcceptedAlarmMessage(message);
                StateChange(other, EAlarmMessageState.Deleted, message.Identifier);
                // Freeing a message that is already deleted must give an error callback instead of
                // a state change.
                caller.Alarms.FreeAlarmMessage(message.Identifier);
                caller.WaitFor("OnAlarmMessageError");
            }
        }

        [Fact]
        public void AddIpToIISAccessListIsConfirmed()
        {
            using (var caller = Subscribed())
            {
                caller.Alarms.AddIpToIISAccessListAsync(5, "192.0.2.10");
                // The transaction number passed in, 5, comes back as the first argument of the
                // confirmation.
                Assert.Equal(5u, caller.WaitFor("OnAddIpToIISAccessListConfirmed")[0]);
            }
        }

        [Fact]
        public void PingTurnsFalseAfterAnOperationFailedAtBis()
        {
            using (var caller = Subscribed())
            {
                Assert.True(caller.Alarms.Ping(1));
                string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BisServer.json");
                // With BisServer.json moved aside the server counts as stopped, so the call below
                // fails at the server. Its own outcome is not checked.
                File.Move(dataFile, dataFile + ".stopped");
                try
                {
                    caller.Alarms.FreeAlarmMessage(1);
                }
                finally
                {
                    // The file is restored in finally so that later tests in the collection find
                    // the server running even if the call throws. The ping that follows must still
                    // be false after one failed operation, although the server is running again.
                    File.Move(dataFile + ".stopped", dataFile);
                }
                Assert.False(caller.Alarms.Ping(2));
            }
        }
    }
}
