// Stand-in for the maker's BisClientProxyWcfContracts assembly: written from the services and callers in this repository.
using System;
using System.ServiceModel;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyWcfContracts
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IBisClientProxyCallBacks))]
    public interface IClientProxyContracts
    {
        [OperationContract] void SetSessionId(string sessionId);
        [OperationContract] void SetVAPIDKey(string vapidkey);
        [OperationContract] AuthenticationResult SynchronLogon(string myComputer, string username, string password, int timeoutSeconds);
        [OperationContract] AuthenticationResult CheckUserAuthentication(string myComputer, string username, string password, int timeoutSeconds);
        [OperationContract] AuthenticationResult ChangePassword(string myComputer, string username, string oldPassword, string newPassword, int timeoutSeconds);
        [OperationContract] void Logoff();
        [OperationContract] void LogoffInternalClient();
        [OperationContract] void UpdateSessionInfo(string sessionId, int Expirationtime);
        [OperationContract] Detector[] SubscribeDetectorQualifiedNames(string[] displaynames);
        [OperationContract] bool Ping(int pingNumber);
        [OperationContract] bool IsMultiBisFeatureLicensed();
        [OperationContract] bool ExecuteCommand(Detector[] detectors, string commandXml);
        [OperationContract] bool ExecuteCommandForAddressIds(string[] addressIds, string commandXml);
        [OperationContract] void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier);
        [OperationContract] BisClientProxyInterfaces.LogonData.LogonData ReadLogonData();
        [OperationContract] string GetVAPIDKey();
        [OperationContract] bool EnablePushNotification(string subscription);
        [OperationContract] bool DisablePushNotification();
        [OperationContract] bool GetPushNotificationStatus();
        [OperationContract] SystemInfo GetSystemInfo();
        [OperationContract] byte[] GetFile(string filePath);
        [OperationContract] LocationDetails[] GetLocationsForOperator();
        [OperationContract] Detector[] GetDetectorsByLinks(string[] links);
        [OperationContract] Detector[] GetDetectorsByAddresses(string[] addresses);
        [OperationContract] string GetAllDetectorTypesAsXml();
        [OperationContract] string GetAllStateListAsXml();
        [OperationContract] string GetAllStatesAsXml();
        [OperationContract] string GetCommandsXMLForAddressIds(string[] addressIds);
    }

    public interface IBisClientProxyCallBacks
    {
        [OperationContract(IsOneWay = true)] void OnServiceShutdown();
        [OperationContract] bool OnPing(int pingNumber);
        [OperationContract(IsOneWay = true)] void OnSaveFileConfirmed(uint transactionId);
        [OperationContract(IsOneWay = true)] void OnConnectionState(ConnectionState state);
        [OperationContract(IsOneWay = true)] void OnBisServerStatusChanged(BisServerStatus bisServerStatus);
        [OperationContract(IsOneWay = true)] void OnLineConditionChanges(LineConditionChangeNotification[] notifications, int notificationNb);
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IAlarmMessageWcfCallbacks))]
    public interface IAlarmMessageWcfProcessing
    {
        [OperationContract] void SetSessionId(string sessionId);
        [OperationContract] void AcceptAlarmMessageAsync(uint identifier, string ipAddresses);
        [OperationContract] void AddIpToIISAccessListAsync(uint transactionId, string ipAddress);
        [OperationContract] void DeleteAcceptedAlarmMessage(AlarmMessage message);
        [OperationContract] void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId);
        [OperationContract] void FreeAlarmMessage(uint identifier);
        [OperationContract] void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup);
        [OperationContract] void SubscribeAlarmMessages(string clientproxySession);
        [OperationContract] void UnsubscribeAlarmMessages();
        [OperationContract] bool Ping(int pingNumber);
    }

    public interface IAlarmMessageWcfCallbacks
    {
        [OperationContract] bool OnPing(int pingNumber);
        [OperationContract(IsOneWay = true)] void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup);
        [OperationContract(IsOneWay = true)] void OnAlarmMessageError(int errorCode);
        [OperationContract(IsOneWay = true)] void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted);
        [OperationContract(IsOneWay = true)] void OnAddIpToIISAccessListConfirmed(uint transactionId);
        [OperationContract(IsOneWay = true)] void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted);
    }

    public class SystemInfo
    {
        public string Version { get; set; }
        public string OperatorName { get; set; }
        public DateTime LogonDateTime { get; set; }
        public DateTime IdleLogOutTime { get; set; }
        public string PermissionName { get; set; }
    }
}
