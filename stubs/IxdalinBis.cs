// Stand-in for the maker's Ixdalin.BIS assemblies (data objects, alarm message processing, commands): written from the callers in this repository.
using System;
using System.Xml.Linq;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.CommonRequirementsInterfaces.Data;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace Ixdalin.BIS.CommonRequirementsInterfaces
{
    public interface ICommandValue
    {
        string Name { get; }
    }
}

namespace Ixdalin.BIS.CommonRequirementsInterfaces.Data
{
    public interface ILineConditionExtended
    {
        int Priority { get; }
        string Text { get; }
    }
}

namespace Ixdalin.BIS.CommonRequirementsImpl
{
    /// <summary>A command read from its XML form, &lt;Command Name="..."/&gt;.</summary>
    public class CommandValue : ICommandValue
    {
        public CommandValue(string commandXml)
        {
            Name = (string)XElement.Parse(commandXml).Attribute("Name");
        }

        public string Name { get; private set; }
    }
}

namespace Ixdalin.BIS.SystemInterfaceDataObjects
{
    public enum EAlarmMessageState
    {
        New,
        Accepted,
        Deleted,
        WorkFlow
    }

    public class Detector
    {
        public string FullName { get; set; }
        public string Address { get; set; }
        public string Link { get; set; }
        public string DetectorType { get; set; }
        public string State { get; set; }
        public string Location { get; set; }
    }

    public class LocationDetails
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Division { get; set; }
    }

    /// <summary>A state that a detector can take.</summary>
    public class LineCondition : ILineConditionExtended
    {
        public string Name { get; set; }
        public int Priority { get; set; }
        public string Text { get; set; }
        public bool IsAlarm { get; set; }
    }

    public class AlarmMessage
    {
        public uint Identifier { get; set; }
        public Detector AlarmDetector { get; set; }
        public LineCondition AlarmLineCondition { get; set; }
        public LocationDetails Location { get; set; }
    }

    public class AlarmMessageDetail
    {
        public AlarmMessageDetail(string sessionId, AlarmMessage message, EAlarmMessageState oldState, EAlarmMessageState newState, DateTime timeChanged, string user, string authorizationGroup)
        {
            SessionId = sessionId;
            AlarmMessage = message;
            AlarmMessageOldState = oldState;
            AlarmMessageNewState = newState;
            TimeChanged = timeChanged;
            User = user;
            AuthorizationGroup = authorizationGroup;
        }

        public string SessionId { get; private set; }
        public AlarmMessage AlarmMessage { get; private set; }
        public EAlarmMessageState AlarmMessageOldState { get; private set; }
        public EAlarmMessageState AlarmMessageNewState { get; private set; }
        public DateTime TimeChanged { get; private set; }
        public string User { get; private set; }
        public string AuthorizationGroup { get; private set; }
    }
}

namespace Ixdalin.BIS.AlarmMessageProcessingNet
{
    public interface IAlarmMessageProcessing
    {
    }

    /// <summary>What the alarm message processing calls on a subscriber.</summary>
    public interface IAlarmMessageCallbacks
    {
        void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup);
        void OnAlarmMessageError(int errorCode);
        void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted);
        void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted);
    }
}
