using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using BisClientProxyWcfServer;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BisClientProxyWcfServer.Tests
{
    /// <summary>The program started as Program starts it (Init, OnStart), once for all tests.</summary>
    public class ProgramFixture : IDisposable
    {
        internal readonly ManagerMain Manager = new ManagerMain();

        public ProgramFixture()
        {
            Manager.Init();
            Manager.OnStart();
        }

        public static Uri ClientProxyAddress
        {
            get
            {
                var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
                return services.Services["BisClientProxyWcfServer.ClientProxyService"].Endpoints[0].Address;
            }
        }

        public static Uri AlarmAddress
        {
            get { return new UriBuilder(ClientProxyAddress) { Port = ClientProxyAddress.Port + 2 }.Uri; }
        }

        public void Dispose()
        {
            Manager.OnStop();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>A client of the program: records every callback it receives.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class TestClient : IBisClientProxyCallBacks, IAlarmMessageWcfCallbacks, IDisposable
    {
        public readonly BlockingCollection<Tuple<string, object[]>> Calls = new BlockingCollection<Tuple<string, object[]>>();
        public readonly IClientProxyContracts Proxy;
        private IAlarmMessageWcfProcessing _Alarms;

        public TestClient()
        {
            Proxy = new DuplexChannelFactory<IClientProxyContracts>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(ProgramFixture.ClientProxyAddress)).CreateChannel();
        }

        public IAlarmMessageWcfProcessing Alarms
        {
            get
            {
                return _Alarms ?? (_Alarms = new DuplexChannelFactory<IAlarmMessageWcfProcessing>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                    new EndpointAddress(ProgramFixture.AlarmAddress)).CreateChannel());
            }
        }

        public AuthenticationResult Logon(string username, string password, bool webClient = false)
        {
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
            while (Calls.TryTake(out call, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (call.Item1 == name && (match == null || match(call.Item2)))
                    return call.Item2;
            }
            throw new TimeoutException("No " + name + " received");
        }

        private void Record(string name, params object[] args)
        {
            Calls.Add(Tuple.Create(name, args));
        }

        public void Dispose()
        {
            ((ICommunicationObject)Proxy).Abort();
            if (_Alarms != null)
                ((ICommunicationObject)_Alarms).Abort();
        }

        public void OnServiceShutdown() { Record("OnServiceShutdown"); }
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
