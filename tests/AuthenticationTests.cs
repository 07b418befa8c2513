/*
 * Tests logon, logoff, sessions, password checks and changes, and server status at the client
 * proxy endpoint through TestClient. Where no callback shows an effect, the tests read the
 * program's console output through ProgramFixture.Output or the lines logged by the fixture's
 * Servers. Several tests stop the server by moving BisServer.json aside and move it back in a
 * finally block, since every class of the Program collection needs it present.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BisClientProxyInterfaces.Authentication;
using Xunit;

namespace BisClientProxyWcfServer.Tests
{
    [Collection("Program")]
    public class AuthenticationTests
    {
        /// <summary>
        /// Read for the lines the servers log, such as the hub log-off and push notifications
        /// checked in StoppedBisServerIsReportedAndLogsWebClientsOff.
        /// </summary>
        private readonly StandInServers _Servers;

        public AuthenticationTests(ProgramFixture fixture)
        {
            _Servers = fixture.Servers;
        }

        [Fact]
        public void DesktopLogonGetsCallbacksAndPings()
        {
            using (var client = new TestClient())
            {
                AuthenticationResult result = client.Logon("operator", "Secur1ty!");
                Assert.Equal(ELogonResult.Ok, result.ELogonResult);
                Assert.False(string.IsNullOrEmpty(result.WcfSession));
                // A desktop logon must be followed by a Connected state callback and, within 15
                // seconds, by a ping.
                Assert.Equal(ConnectionState.Connected, client.WaitFor("OnConnectionState")[0]);
                client.WaitFor("OnPing", seconds: 15);
            }
            using (var client = new TestClient())
                Assert.Equal(ELogonResult.Ok, client.Logon("BIS\\operator", "Secur1ty!").ELogonResult);
        }

        [Fact]
        public void FailedLogonsLeaveNoConnection()
        {
            using (var client = new TestClient())
            {
                Assert.Equal(ELogonResult.eUnknownUserOrWrongPassword, client.Logon("operator", "wrong").ELogonResult);
                // ReadLogonData gives null while no logon holds, so after each failed logon it
                // checks that nothing was left behind.
                Assert.Null(client.Proxy.ReadLogonData());
                // The first argument is the client's host; a name under .invalid never resolves,
                // so the logon fails with eClientIPResolveFailed.
                Assert.Equal(ELogonResult.eClientIPResolveFailed, client.Proxy.SynchronLogon("no-such-host.invalid", "operator", "Secur1ty!", 30).ELogonResult);
                Assert.Null(client.Proxy.ReadLogonData());
                Assert.Equal(ELogonResult.eDefaultPasswordChangeNotAllowed, client.Logon("guest", "guest").ELogonResult);
                Assert.Null(client.Proxy.ReadLogonData());
            }
        }

        [Fact]
        public void WebSessionIsUsedFromOtherSessionsAndExpires()
        {
            using (var web = new TestClient())
            using (var other = new TestClient())
            {
                string session = web.Logon("operator", "Secur1ty!", webClient: true).WcfSession;
                // The timeout is set to 10 seconds, short enough for the session to expire during
                // the test.
                other.Proxy.UpdateSessionInfo(session, 10);
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => other.Proxy.SetSessionId("unknown"));
                Assert.Equal("UNKNOWN_SESSION", fault.Detail.Message);
                other.Proxy.SetSessionId(session);
                Assert.Equal("operator", other.Proxy.GetSystemInfo().OperatorName);
                // After 5 seconds the session must still hold. ProgramFixture.LoggedOff then gets
                // up to 30 seconds to see it logged off.
                Thread.Sleep(5000);
                Assert.NotNull(other.Proxy.ReadLogonData());
                Assert.True(ProgramFixture.LoggedOff(session, 30));
            }
        }

        [Fact]
        public void CheckUserAuthenticationKeepsNobodyLoggedOn()
        {
            using (var client = new TestClient())
            {
                // These calls only check credentials: ReadLogonData is still null after two
                // successful checks.
                Assert.Equal(ELogonResult.Ok, client.Proxy.CheckUserAuthentication("127.0.0.1", "operator", "Secur1ty!", 30).ELogonResult);
                Assert.Equal(ELogonResult.Ok, client.Proxy.CheckUserAuthentication("127.0.0.1", "BIS\\operator", "Secur1ty!", 30).ELogonResult);
                Assert.Equal(ELogonResult.eUnknownUserOrWrongPassword, client.Proxy.CheckUserAuthentication("127.0.0.1", "operator", "wrong", 30).ELogonResult);
                Assert.Null(client.Proxy.ReadLogonData());
                // With the server stopped the check returns null, and it must not leave a
                // connection pinging in the background.
                Assert.False(LeavesAConnectionAtAStoppedBisServer(() => Assert.Null(client.Proxy.CheckUserAuthentication("127.0.0.1", "operator", "Secur1ty!", 30))));
            }
        }

        /// <summary>
        /// Runs <paramref name="call"/> while the BIS server is stopped; tells whether it left a connection of the program
        /// running, seen by the ping that such a connection tries every 10 seconds.
        /// </summary>
        private static bool LeavesAConnectionAtAStoppedBisServer(Action call)
        {
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BisServer.json");
            File.Move(dataFile, dataFile + ".stopped");
            try
            {
                call();
            }
            finally
            {
                File.Move(dataFile + ".stopped", dataFile);
            }
            // The mark is taken after the file is back, so only output written from here on
            // counts.
            int mark = ProgramFixture.Output.Mark;
            // Eleven seconds covers one 10-second ping interval, plus one second of margin.
            Thread.Sleep(11000);
            return ProgramFixture.Output.Lines(mark).Any(line => line.Contains("Callback is not configured, States-OnPing() not called"));
        }

        [Fact]
        public void ChangePasswordChecksAndChanges()
        {
            using (var client = new TestClient())
            {
                Assert.Equal(ELogonResult.eActiveDirectoryPasswordChangeFailed, client.Proxy.ChangePassword("127.0.0.1", "DOMAIN\\manager", "M4nager#Bis", "N3w!Passw0rd", 30).ELogonResult);
                Assert.Equal(ELogonResult.ePasswordPolicyNotMet, client.Proxy.ChangePassword("127.0.0.1", "manager", "M4nager#Bis", "weak", 30).ELogonResult);
                Assert.Equal(ELogonResult.eUnknownUserOrWrongPassword, client.Proxy.ChangePassword("127.0.0.1", "manager", "wrong", "N3w!Passw0rd", 30).ELogonResult);
                // While the server is stopped the change returns null without leaving a
                // connection; run again with the server back, the same change succeeds.
                Assert.False(LeavesAConnectionAtAStoppedBisServer(() => Assert.Null(client.Proxy.ChangePassword("127.0.0.1", "manager", "M4nager#Bis", "N3w!Passw0rd", 30))));
                Assert.Equal(ELogonResult.Ok, client.Proxy.ChangePassword("127.0.0.1", "manager", "M4nager#Bis", "N3w!Passw0rd", 30).ELogonResult);
                try
                {
                    // After the change, the old password no longer authenticates and the new one
                    // logs on.
                    Assert.Equal(ELogonResult.eUnknownUserOrWrongPassword, client.Proxy.CheckUserAuthentication("127.0.0.1", "manager", "M4nager#Bis", 30).ELogonResult);
                    Assert.Equal(ELogonResult.Ok, client.Logon("manager", "N3w!Passw0rd").ELogonResult);
                }
                finally
                {
                    // The old password is set back so that other tests can still log on as manager
                    // with it, even when an assertion above fails.
                    client.Proxy.ChangePassword("127.0.0.1", "manager", "N3w!Passw0rd", "M4nager#Bis", 30);
                }
            }
        }

        [Fact]
        public void LogoffRemovesTheConnection()
        {
            using (var desktop = new TestClient())
            using (var web = new TestClient())
            {
                desktop.Logon("operator", "Secur1ty!");
                // Desktop clients log off with Logoff and web clients with LogoffInternalClient;
                // each must leave ReadLogonData null.
                desktop.Proxy.Logoff();
                Assert.Null(desktop.Proxy.ReadLogonData());
                web.Logon("operator", "Secur1ty!", webClient: true);
                web.Proxy.LogoffInternalClient();
                Assert.Null(web.Proxy.ReadLogonData());
            }
        }

        [Fact]
        public void LogonDataAndSystemInfoDescribeTheOperator()
        {
            using (var client = new TestClient())
            {
                // The lower bound lets the logon time fall up to one second before this line.
                DateTime before = DateTime.Now.AddSeconds(-1);
                string session = client.Logon("manager", "M4nager#Bis", webClient: true).WcfSession;
                // A 600-second timeout puts the idle logout between 500 and 600 seconds from now,
                // as checked below.
                client.Proxy.UpdateSessionInfo(session, 600);
                var logonData = client.Proxy.ReadLogonData();
                // manager must see divisions D1 and D2, in that order, with permission id 2 and
                // permission name Managers.
                Assert.Equal(new[] { "D1", "D2" }, logonData.Divisions.Select(d => d.Identifier));
                Assert.Equal(2, logonData.PermissionId);
                var systemInfo = client.Proxy.GetSystemInfo();
                Assert.Equal("manager", systemInfo.OperatorName);
                Assert.Equal("Managers", systemInfo.PermissionName);
                Assert.InRange(systemInfo.LogonDateTime, before, DateTime.Now);
                Assert.InRange(systemInfo.IdleLogOutTime, DateTime.Now.AddSeconds(500), DateTime.Now.AddSeconds(600));
                client.Proxy.Logoff();
            }
        }

        [Fact]
        public void StoppedBisServerIsReportedAndLogsWebClientsOff()
        {
            using (var desktop = new TestClient())
            using (var web = new TestClient())
            {
                desktop.Logon("operator", "Secur1ty!");
                string session = web.WebLogon();
                // The subscription name is looked for later in the servers' lines, next to
                // BIS_STOPPED.
                web.Proxy.EnablePushNotification("subscription-bis-stopped");
                string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BisServer.json");
                // Moving the data file aside stops the server. The desktop client must get Stopped
                // within 15 seconds, and the web session must be logged off within 15 seconds. The
                // hub must be told to log that session off, and a push must go to the
                // subscription.
                File.Move(dataFile, dataFile + ".stopped");
                try
                {
                    Assert.Equal(BisServerStatus.Stopped, desktop.WaitFor("OnBisServerStatusChanged", seconds: 15)[0]);
                    Assert.True(ProgramFixture.LoggedOff(session, 15));
                    _Servers.WaitForLine(line => line == "HUB LogOffOnBisDisconnected [\"" + session + "\"]");
                    _Servers.WaitForLine(line => line.Contains("subscription-bis-stopped") && line.Contains("BIS_STOPPED"));
                }
                finally
                {
                    File.Move(dataFile + ".stopped", dataFile);
                }
            }
        }

        [Fact]
        public void ProgramStopShutsEveryClientDown()
        {
            using (var client = new TestClient())
            {
                client.Logon("operator", "Secur1ty!");
                // Shutdown is called directly, and the logged-on client must then receive
                // OnServiceShutdown.
                ClientProxyService.Shutdown();
                client.WaitFor("OnServiceShutdown");
            }
        }

        [Theory]
        [InlineData(" ", true)]
        [InlineData("N0LOWER!CASE", true)]
        [InlineData("n0upper!case", true)]
        [InlineData("Sh0rt!", true)]
        [InlineData("No!Digits!Here", true)]
        [InlineData("N0Special1chars", true)]
        [InlineData("Abcd!1357x", true)]
        [InlineData("Pass!9876wd", true)]
        [InlineData("N3w!Passw0rd", false)]
        public void PasswordPolicyRules(string password, bool violated)
        {
            // ValidatePasswordPolicy returns true when the password breaks the policy. The rows
            // fail for being blank, having no lower case, no upper case, being too short, no digit
            // and no special character. Two more rows with every kind of character are also
            // expected to fail, and only N3w!Passw0rd passes.
            Assert.Equal(violated, PasswordPolicyValidator.ValidatePasswordPolicy(password));
        }
    }
}
