/*
 * Runs the program in-process once for every test class in the "Program" collection, and captures
 * both its console output and the output of a separately launched StandInServers process. The
 * ProgramFixture constructor redirects the console, builds and launches the servers, clears the
 * VAPID store and seeds one push subscription. It then calls Init and OnStart and polls until the
 * subscription file is empty; Dispose stops the manager before killing the servers. StandInServers
 * and ProgramOutput each keep a lock-guarded list of lines, so a test can take a Mark and later
 * search only the lines written after it. TestClient opens duplex net.tcp channels whose callbacks
 * feed a blocking queue that WaitFor drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using BisClientProxyWcfServer;
using BisClientProxyWcfServer.PushNotification;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BisClientProxyWcfServer.Tests
{
    /// <summary>
    /// The program started as Program starts it (Init, OnStart), once for all tests, after the stand-in servers and with a
    /// push subscription left by an earlier run.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        internal readonly ManagerMain Manager = new ManagerMain();
        /// <summary>
        /// Public so test classes reach the servers through the injected fixture, as
        /// SmartClientTests does.
        /// </summary>
        public readonly StandInServers Servers = new StandInServers();
        /// <summary>
        /// Static, so tests and helpers such as ProgramFixture.LoggedOff reach the captured lines
        /// without the fixture instance; it wraps the console writer that exists before SetOut
        /// replaces it, so output still reaches the real console.
        /// </summary>
        public static readonly ProgramOutput Output = new ProgramOutput(Console.Out);

        public ProgramFixture()
        {
            // Redirected before Servers.Start and Init, so the echoed server lines and the
            // program's startup log are all captured from Mark 0 on.
            Console.SetOut(Output);
            // The servers must be listening before OnStart, because the start test expects the
            // program to get a token and connect its hub at start.
            Servers.Start();
            // The program keeps its stores beside itself, named from its base directory as it names them
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "Vapid.store");
            // Seeded before Init so that startup finds an existing subscription;
            // StartConnectsTheHubAndSendsLoginRequiredToEarlierSubscriptions checks it was
            // notified and removed.
            new NotificationSubscriptionManager().AddNotificationSubscription("earlier-session", "earlier-subscription");
            Manager.Init();
            Manager.OnStart();
            // At its start the program sends LOGIN_REQUIRED to the earlier subscriptions and then deletes them all
            DateTime end = DateTime.Now.AddSeconds(30);
            // Polls every 200 ms for up to 30 s; on timeout the constructor still returns, and the
            // start test fails on its own checks instead.
            while (new NotificationSubscriptionManager().IsSubscriptionExists() && DateTime.Now < end)
                Thread.Sleep(200);
        }

        public static Uri ClientProxyAddress
        {
            get
            {
                // Read from the application's configuration on each call, taking the first
                // endpoint of the ClientProxyService element, so tests dial the address the
                // program itself is configured with.
                var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
                return services.Services["BisClientProxyWcfServer.ClientProxyService"].Endpoints[0].Address;
            }
        }

        public static Uri AlarmAddress
        {
            // Derived from the client proxy address rather than configured: a client proxy port of
            // 8000 gives an alarm port of 8002.
            get { return new UriBuilder(ClientProxyAddress) { Port = ClientProxyAddress.Port + 2 }.Uri; }
        }

        /// <summary>Waits until the program holds no connection for that session.</summary>
        public static bool LoggedOff(string session, int seconds)
        {
            // Polls every 300 ms; the result is checked once more after the loop, so a logoff that
            // lands during the last sleep still counts as true.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (ClientProxyService.GetSessionIdConnection(session) != null && DateTime.Now < end)
                Thread.Sleep(300);
            return ClientProxyService.GetSessionIdConnection(session) == null;
        }

        public void Dispose()
        {
            // The program is stopped while the servers process is still running, and only then is
            // that process killed.
            Manager.OnStop();
            Servers.Stop();
        }
    }

    /// <summary>The stand-in program of stubs/StandInServers, as the README starts it: keeps the lines it writes.</summary>
    public class StandInServers
    {
        /// <summary>
        /// Goes four directories up from the test output directory to the stubs folder, so the path
        /// depends on how deep the output directory sits.
        /// </summary>
        private static readonly string Project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServers"));
        /// <summary>
        /// Appended to from the process's output event thread and read from test threads, so every
        /// access takes lock(_Lines).
        /// </summary>
        private readonly List<string> _Lines = new List<string>();
        private Process _Process;

        /// <summary>
        /// A line count to pass as "from", so that later searches skip lines written before it,
        /// such as lines from startup or an earlier test.
        /// </summary>
        public int Mark
        {
            get { lock (_Lines) return _Lines.Count; }
        }

        public void Start()
        {
            // Builds the project and waits for the build to exit before launching the built dll.
            Process.Start(new ProcessStartInfo("dotnet", "build \"" + Project + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            // Listens on port 5080, the same address SmartClientLeavingTheHubIsLoggedOff dials
            // directly.
            _Process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(Project, "bin/Debug/net10.0/StandInServers.dll") + "\" --urls http://localhost:5080")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Each line is echoed to the console, where ProgramOutput also records it, and kept
            // here; a null Data marks the end of the stream and is dropped.
            _Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null)
                    return;
                Console.WriteLine("STAND-IN | " + e.Data);
                lock (_Lines) _Lines.Add(e.Data);
            };
            _Process.BeginOutputReadLine();
            // Searches from the current Mark, so a restart waits for its own listening line and
            // not the one from an earlier start; a cold start gets up to 60 s.
            WaitForLine(line => line.StartsWith("STAND-IN listening"), Mark, 60);
        }

        public void Stop()
        {
            // WaitForExit after Kill lets the port be freed before a following Start; the kept
            // lines survive, so Mark keeps counting across restarts.
            _Process.Kill();
            _Process.WaitForExit();
        }

        public List<string> Lines(int from)
        {
            // Returns a copy taken under the lock, so the caller can enumerate it while more lines
            // arrive.
            lock (_Lines) return _Lines.Skip(from).ToList();
        }

        /// <summary>The first line written from line number <paramref name="from"/> on that matches.</summary>
        public string WaitForLine(Func<string, bool> match, int from = 0, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Checks at least once even when seconds is 0, then every 200 ms; the lock is released
            // during the sleep so the output handler can append.
            do
            {
                lock (_Lines)
                {
                    // The search starts at index from, so a from of 10 skips the first ten lines;
                    // the earliest matching line wins.
                    string line = _Lines.Skip(from).FirstOrDefault(match);
                    if (line != null)
                        return line;
                }
                Thread.Sleep(200);
            }
            while (DateTime.Now < end);
            // Tests that expect a line never to appear, such as the old-alarm check, rely on
            // catching this exception.
            throw new TimeoutException("The stand-in servers wrote no such line");
        }
    }

    /// <summary>The program's standard output (its log and trace lines): passed on, and kept.</summary>
    public class ProgramOutput : TextWriter
    {
        /// <summary>
        /// The console writer captured before Console.SetOut, so everything still reaches the real
        /// console.
        /// </summary>
        private readonly TextWriter _Console;
        private readonly List<string> _Lines = new List<string>();

        public ProgramOutput(TextWriter console)
        {
            _Console = console;
        }

        public override Encoding Encoding
        {
            get { return _Console.Encoding; }
        }

        public int Mark
        {
            get { lock (_Lines) return _Lines.Count; }
        }

        /// <summary>
        /// Single characters are passed on but not kept; only text that reaches WriteLine(string)
        /// becomes a searchable line.
        /// </summary>
        public override void Write(char value)
        {
            _Console.Write(value);
        }

        /// <summary>
        /// Writes through first, then records the line under the lock, which also guards the reads
        /// that Mark and Lines make from test threads.
        /// </summary>
        public override void WriteLine(string value)
        {
            _Console.WriteLine(value);
            lock (_Lines) _Lines.Add(value);
        }

        public List<string> Lines(int from)
        {
            lock (_Lines) return _Lines.Skip(from).ToList();
        }
    }

    /// <summary>
    /// Binds every class marked [Collection("Program")] to one shared ProgramFixture, created
    /// before the first of those classes runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>A client of the program: records every callback it receives.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class TestClient : IBisClientProxyCallBacks, IAlarmMessageWcfCallbacks, IDisposable
    {
        /// <summary>
        /// Callbacks arrive on WCF threads, possibly several at once under
        /// ConcurrencyMode.Multiple, so each is queued as a (name, arguments) pair and consumed in
        /// arrival order by WaitFor.
        /// </summary>
        public readonly BlockingCollection<Tuple<string, object[]>> Calls = new BlockingCollection<Tuple<string, object[]>>();
        /// <summary>
        /// Opened in the constructor; the alarm channel is opened only when Alarms is first used.
        /// </summary>
        public readonly IClientProxyContracts Proxy;
        private IAlarmMessageWcfProcessing _Alarms;

        public TestClient()
        {
            Proxy = Opened<IClientProxyContracts>(ProgramFixture.ClientProxyAddress);
        }

        /// <summary>
        /// A channel to the program, opened. Under Mono the opening of a net.tcp session now and then waits forever for the
        /// server's answer to its preamble: such a channel is aborted and opened anew.
        /// </summary>
        private T Opened<T>(Uri address)
        {
            // Tries up to three times, allowing 10 s for Open on a worker task each time; the
            // third channel is returned whether or not its Open has finished.
            for (int attempt = 1; ; attempt++)
            {
                // Each try uses a fresh factory and InstanceContext around this same object, so
                // callbacks from any channel land in Calls.
                T channel = new DuplexChannelFactory<T>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None), new EndpointAddress(address)).CreateChannel();
                var communicationObject = (ICommunicationObject)channel;
                if (System.Threading.Tasks.Task.Run(() => communicationObject.Open()).Wait(10000) || attempt == 3)
                    return channel;
                // Abort rather than Close, because the channel is still stuck in Open.
                communicationObject.Abort();
            }
        }

        public IAlarmMessageWcfProcessing Alarms
        {
            get
            {
                // Opened lazily and cached, so tests that never touch alarms open only the client
                // proxy endpoint.
                return _Alarms ?? (_Alarms = Opened<IAlarmMessageWcfProcessing>(ProgramFixture.AlarmAddress));
            }
        }

        /// <summary>A web client's session, logged on with the header IsInternalClient, kept for <paramref name="seconds"/>.</summary>
        public string WebLogon(int seconds = 600)
        {
            // Logs on as a web client and then sets the session length; with seconds set to 100,
            // WarningTimeIsThePercentageOfTheSession expects a warning time of 20.
            string session = Logon("operator", "Secur1ty!", webClient: true).WcfSession;
            Proxy.UpdateSessionInfo(session, seconds);
            return session;
        }

        public AuthenticationResult Logon(string username, string password, bool webClient = false)
        {
            // The scope makes Proxy's channel current, so the header added below travels only with
            // this one SynchronLogon call.
            using (new OperationContextScope((IContextChannel)Proxy))
            {
                if (webClient)
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("IsInternalClient", "InternalClient", true));
                return Proxy.SynchronLogon("127.0.0.1", username, password, 30);
            }
        }

        /// <summary>Waits for the next call of that name that matches, skipping others.</summary>
        public object[] WaitFor(string name, Func<object[], bool> match = null, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            Tuple<string, object[]> call;
            // Each TryTake waits only for the time left until the deadline, clamped to 0 once it
            // has passed; calls of other names, or calls that fail match, are discarded and cannot
            // be waited for later.
            while (Calls.TryTake(out call, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (call.Item1 == name && (match == null || match(call.Item2)))
                    return call.Item2;
            }
            // Also reached when the queue stayed empty the whole time.
            throw new TimeoutException("No " + name + " received");
        }

        private void Record(string name, params object[] args)
        {
            // BlockingCollection.Add is thread-safe, so concurrent callback threads need no lock
            // here.
            Calls.Add(Tuple.Create(name, args));
        }

        /// <summary>
        /// Aborts rather than closes, so disposal never waits on the program; the alarm channel is
        /// aborted only if Alarms opened it.
        /// </summary>
        public void Dispose()
        {
            ((ICommunicationObject)Proxy).Abort();
            if (_Alarms != null)
                ((ICommunicationObject)_Alarms).Abort();
        }

        public void OnServiceShutdown() { Record("OnServiceShutdown"); }
        /// <summary>
        /// Besides recording the call, returns true as the ping answer to the program.
        /// </summary>
        public bool OnPing(int pingNumber) { Record("OnPing", pingNumber); return true; }
        public void OnSaveFileConfirmed(uint transactionId) { Record("OnSaveFileConfirmed", transactionId); }
        public void OnConnectionState(ConnectionState state) { Record("OnConnectionState", state); }
        public void OnBisServerStatusChanged(BisServerStatus bisServerStatus) { Record("OnBisServerStatusChanged", bisServerStatus); }
        public void OnLineConditionChanges(LineConditionChangeNotification[] notifications, int notificationNb) { Record("OnLineConditionChanges", notifications, notificationNb); }
        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
        {
            Record("OnAlarmMessageStateChanged", oldState, newState, message, timeChanged, user, authorizationGroup);
        }
        public void OnAlarmMessageError(int errorCode) { Record("OnAlarmMessageError", errorCode); }
        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted) { Record("OnAlarmMessageAcceptConfirmed", identifier, accepted); }
        public void OnAddIpToIISAccessListConfirmed(uint transactionId) { Record("OnAddIpToIISAccessListConfirmed", transactionId); }
        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted) { Record("OnAlarmMessagesDeleteConfirmed", transactionId, nonDeleted); }
    }
}
