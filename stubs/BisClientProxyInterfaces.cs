// Stand-in for the maker's BisClientProxyInterfaces assembly: written from the callers in this repository.
using System;
using Ixdalin.BIS.AlarmMessageProcessingNet;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyInterfaces
{
    public interface IClientProxy
    {
        Authentication.IAuthentication Authentication { get; }
        Entities.IEntities Entities { get; }
        AlarmMessages.IAlarmMessages AlarmMessages { get; }
        Documents.IDocuments Documents { get; }
        global::BisClientProxyInterfaces.LogonData.ILogonData LogonData { get; }
    }
}

namespace BisClientProxyInterfaces.Authentication
{
    public enum ELogonResult
    {
        Ok,
        PasswordOutOfDate,
        eUnknownUserOrWrongPassword,
        eClientIPResolveFailed,
        eDefaultPasswordChangeNotAllowed,
        eActiveDirectoryPasswordChangeFailed,
        ePasswordPolicyNotMet
    }

    public enum ConnectionState
    {
        Connected,
        Disconnected
    }

    public enum BisServerStatus
    {
        Running,
        Stopped
    }

    public class AuthenticationResult
    {
        public ELogonResult ELogonResult { get; set; }
        public string AuthorizationIdentifier { get; set; }
        public string WcfSession { get; set; }
    }

    public delegate void OnConnectionStateChanged(ConnectionState state);
    public delegate void OnBisServerStatusChanged(BisServerStatus status);
    public delegate void OnBisDisconnected();
    public delegate void OnAddIpToIISAccessListConfirmed(uint transactionId);

    public interface IAuthentication
    {
        AuthenticationResult SynchronLogon(string server, string username, string password, int timeoutSeconds, string ipAddress, bool subscribeStates);
        AuthenticationResult CheckUserAuthentication(string server, string username, string password, int timeoutSeconds, string ipAddress);
        AuthenticationResult ChangePassword(string server, string username, string oldPassword, string newPassword, int timeoutSeconds, string ipAddress);
        void Logoff();
        void SubscribeConnectionState(OnConnectionStateChanged handler);
        void SubscribeBisServerStatus(OnBisServerStatusChanged handler);
        void LogoffOnBISDisconnected(OnBisDisconnected handler);
        int AutoReconnectPeriodSeconds { get; set; }
        void AddIpToIISAccessListAsync(uint transactionId, string ipAddress);
        OnAddIpToIISAccessListConfirmed OnAddIpToIISAccessListConfirmedHandler { get; set; }
    }
}

namespace BisClientProxyInterfaces.Entities
{
    /// <summary>The new state of a subscribed detector.</summary>
    public class LineConditionChangeNotification
    {
        public string FullName { get; set; }
        public string Address { get; set; }
        public string State { get; set; }
        public DateTime TimeChanged { get; set; }
    }

    public delegate void OnLineConditionChanges(LineConditionChangeNotification[] notifications, int notificationNb);

    public interface IEntities
    {
        Detector[] SubscribeDetectorQualifiedNames(OnLineConditionChanges handler, string[] qualifiedNames);
        bool IsMultiBisFeatureLicensed();
        bool ExecuteCommand(Detector[] detectors, ICommandValue command);
        bool ExecuteCommandForAddressIds(string[] addressIds, ICommandValue command);
        LocationDetails[] GetLocationDetails(string[] divisionIds, string permissionName);
        Detector[] GetDetectorsByLinks(string[] links, string permissionName);
        Detector[] GetDetectorsByAddresses(string[] addresses);
        string GetAllDetectorTypesAsXml();
        string GetAllStateListAsXml();
        string GetAllStatesAsXml();
        string GetCommandsXMLForAddressIds(string[] addressIds);
    }
}

namespace BisClientProxyInterfaces.AlarmMessages
{
    public interface IAlarmMessages
    {
        void SubscribeAlarmMessages(IAlarmMessageCallbacks callbacks);
        void UnsubscribeAlarmMessages();
        void AcceptAlarmMessageAsync(uint identifier, string ipAddresses);
        void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId);
        void DeleteAcceptedAlarmMessage(AlarmMessage message);
        void FreeAlarmMessage(uint identifier);
        void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup);
    }
}

namespace BisClientProxyInterfaces.Documents
{
    public delegate void OnSaveFileConfirmed(uint transactionId);

    public interface IDocuments
    {
        void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier);
        OnSaveFileConfirmed OnSaveFileConfirmedHandler { get; set; }
    }
}

namespace BisClientProxyInterfaces.LogonData
{
    public class Division
    {
        public string Identifier { get; set; }
    }

    public class LogonData
    {
        public Division[] Divisions { get; set; }
        public int PermissionId { get; set; }
        public string PermissionName { get; set; }
    }

    public interface ILogonData
    {
        LogonData ReadLogonData();
    }
}
