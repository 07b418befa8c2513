// Stand-in for the maker's BisClientProxyImpl and BisClientProxyFactory assemblies: a client of the BIS server stand-in (BisServer.cs),
// written from the callers in this repository. This part: the client itself, authentication and logon data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bis.Core;
using BisClientProxyInterfaces;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.LogonData;

namespace BisClientProxyFactory
{
    public static class Factory
    {
        public static void InitLogging(string name)
        {
            BisLogger.Instance.WriteNormal("{0}: logging started", name);
        }

        public static void CloseLogging()
        {
            Console.Out.Flush();
        }

        public static BisClientProxyImpl.BisClientProxy CreateNewClient(string computer)
        {
            return new BisClientProxyImpl.BisClientProxy(computer);
        }
    }
}

namespace BisClientProxyImpl
{
    public partial class BisClientProxy : IClientProxy, IAuthentication, ILogonData
    {
        private readonly string _Computer;
        private Operator _Operator;
        private OnConnectionStateChanged _ConnectionStateHandler;
        private OnBisServerStatusChanged _BisServerStatusHandler;
        private readonly List<OnBisDisconnected> _BisDisconnectedHandlers = new List<OnBisDisconnected>();
        private int _AutoReconnectPeriodSeconds = 5;
        private Timer _BisServerCheckTimer;
        private bool _BisServerRunning = true;

        public BisClientProxy(string computer)
        {
            _Computer = computer;
        }

        public IAuthentication Authentication { get { return this; } }
        public BisClientProxyInterfaces.Entities.IEntities Entities { get { return this; } }
        public BisClientProxyInterfaces.AlarmMessages.IAlarmMessages AlarmMessages { get { return this; } }
        public BisClientProxyInterfaces.Documents.IDocuments Documents { get { return this; } }
        public ILogonData LogonData { get { return this; } }

        private string OperatorName
        {
            get { return _Operator == null ? string.Empty : _Operator.Name; }
        }

        private static Operator FindOperator(string username, string password)
        {
            return BisServer.Model.Operators.FirstOrDefault(o => string.Equals(o.Name, username, StringComparison.OrdinalIgnoreCase) && o.Password == password);
        }

        private static AuthenticationResult Result(ELogonResult logonResult)
        {
            return new AuthenticationResult { ELogonResult = logonResult, AuthorizationIdentifier = logonResult == ELogonResult.Ok ? Guid.NewGuid().ToString() : string.Empty };
        }

        public AuthenticationResult SynchronLogon(string server, string username, string password, int timeoutSeconds, string ipAddress, bool subscribeStates)
        {
            Operator logonOperator = FindOperator(username, password);
            BisLogger.Instance.WriteNormal("{0} | BIS stand-in: logon of {1} from {2}: {3}", _Computer, username, ipAddress, logonOperator != null);
            if (logonOperator == null)
                return Result(ELogonResult.eUnknownUserOrWrongPassword);
            _Operator = logonOperator;
            lock (BisServer.Lock)
            {
                BisServer.Clients.Add(this);
            }
            _BisServerRunning = true;
            _BisServerCheckTimer = new Timer(CheckBisServer, null, _AutoReconnectPeriodSeconds * 1000, _AutoReconnectPeriodSeconds * 1000);
            _ConnectionStateHandler?.Invoke(ConnectionState.Connected);
            return Result(ELogonResult.Ok);
        }

        public AuthenticationResult CheckUserAuthentication(string server, string username, string password, int timeoutSeconds, string ipAddress)
        {
            return Result(FindOperator(username, password) != null ? ELogonResult.Ok : ELogonResult.eUnknownUserOrWrongPassword);
        }

        public AuthenticationResult ChangePassword(string server, string username, string oldPassword, string newPassword, int timeoutSeconds, string ipAddress)
        {
            lock (BisServer.Lock)
            {
                Operator changedOperator = FindOperator(username, oldPassword);
                if (changedOperator == null)
                    return Result(ELogonResult.eUnknownUserOrWrongPassword);
                changedOperator.Password = newPassword;
                return Result(ELogonResult.Ok);
            }
        }

        public void Logoff()
        {
            _BisServerCheckTimer?.Dispose();
            _BisServerCheckTimer = null;
            lock (BisServer.Lock)
            {
                BisServer.Clients.Remove(this);
                _LineConditionHandler = null;
                _SubscribedNames.Clear();
                _AlarmMessageCallbacks = null;
            }
            _Operator = null;
        }

        public void SubscribeConnectionState(OnConnectionStateChanged handler)
        {
            _ConnectionStateHandler = handler;
        }

        public void SubscribeBisServerStatus(OnBisServerStatusChanged handler)
        {
            _BisServerStatusHandler = handler;
        }

        public void LogoffOnBISDisconnected(OnBisDisconnected handler)
        {
            _BisDisconnectedHandlers.Add(handler);
        }

        /// <summary>How often this client checks that its BIS server still runs.</summary>
        public int AutoReconnectPeriodSeconds
        {
            get { return _AutoReconnectPeriodSeconds; }
            set
            {
                _AutoReconnectPeriodSeconds = value;
                _BisServerCheckTimer?.Change(value * 1000, value * 1000);
            }
        }

        private void CheckBisServer(object state)
        {
            bool running = BisServer.IsRunning;
            if (running == _BisServerRunning)
                return;
            _BisServerRunning = running;
            BisLogger.Instance.WriteNormal("{0} | BIS stand-in: BIS server {1}", _Computer, running ? "running" : "stopped");
            if (running)
            {
                _BisServerStatusHandler?.Invoke(BisServerStatus.Running);
                return;
            }
            _ConnectionStateHandler?.Invoke(ConnectionState.Disconnected);
            _BisServerStatusHandler?.Invoke(BisServerStatus.Stopped);
            foreach (OnBisDisconnected handler in _BisDisconnectedHandlers.ToArray())
                handler();
        }

        public void AddIpToIISAccessListAsync(uint transactionId, string ipAddress)
        {
            lock (BisServer.Lock)
            {
                BisServer.Model.IisAccessList.Add(ipAddress);
            }
            OnAddIpToIISAccessListConfirmedHandler?.Invoke(transactionId);
        }

        public OnAddIpToIISAccessListConfirmed OnAddIpToIISAccessListConfirmedHandler { get; set; }

        public BisClientProxyInterfaces.LogonData.LogonData ReadLogonData()
        {
            Operator logonOperator = _Operator;
            if (logonOperator == null)
                return null;
            return new BisClientProxyInterfaces.LogonData.LogonData
            {
                Divisions = logonOperator.Divisions.Select(id => new Division { Identifier = id }).ToArray(),
                PermissionId = logonOperator.PermissionId,
                PermissionName = logonOperator.PermissionName
            };
        }

        /// <summary>Logs off when the BIS server cannot be reached.</summary>
        public void EmergencyLogoff()
        {
            Logoff();
        }

        public void Shutdown()
        {
            Logoff();
            _ConnectionStateHandler = null;
            _BisServerStatusHandler = null;
            _BisDisconnectedHandlers.Clear();
        }
    }
}
