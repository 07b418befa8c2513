// Stand-in for the maker's BisClientProxyImpl: the alarm message processing of the BIS server stand-in (BisServer.cs).
using System;
using System.Linq;
using BisClientProxyInterfaces.AlarmMessages;
using Ixdalin.BIS.AlarmMessageProcessingNet;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyImpl
{
    public partial class BisClientProxy : IAlarmMessages
    {
        private const int UNKNOWN_ALARM_MESSAGE = 1;
        private IAlarmMessageCallbacks _AlarmMessageCallbacks;

        private static AlarmMessage ToAlarmMessage(AlarmRecord record)
        {
            Detector detector = BisServer.Model.Detectors.First(d => d.FullName == record.Detector);
            return new AlarmMessage
            {
                Identifier = record.Identifier,
                AlarmDetector = detector,
                AlarmLineCondition = BisServer.Model.States.First(s => s.Name == record.Condition),
                Location = BisServer.LocationOf(detector)
            };
        }

        /// <summary>Sends the state change of an alarm message to every subscriber.</summary>
        private static void SendStateChanged(AlarmRecord record, EAlarmMessageState oldState)
        {
            AlarmMessage message;
            lock (BisServer.Lock)
            {
                message = ToAlarmMessage(record);
            }
            foreach (BisClientProxy client in BisServer.ClientsNow())
                client._AlarmMessageCallbacks?.OnAlarmMessageStateChanged(oldState, record.State, message, record.TimeChanged, record.User, record.AuthorizationGroup);
        }

        private void RaiseAlarmMessage(Detector detector, LineCondition condition, DateTime timeChanged)
        {
            AlarmRecord record;
            lock (BisServer.Lock)
            {
                var alarmMessages = BisServer.Model.AlarmMessages;
                record = new AlarmRecord
                {
                    Identifier = alarmMessages.Count == 0 ? 1 : alarmMessages.Max(a => a.Identifier) + 1,
                    Detector = detector.FullName,
                    Condition = condition.Name,
                    State = EAlarmMessageState.New,
                    TimeChanged = timeChanged,
                    User = OperatorName
                };
                alarmMessages.Add(record);
            }
            SendStateChanged(record, EAlarmMessageState.New);
        }

        /// <summary>Changes the state of an open alarm message; false when there is none with that identifier.</summary>
        private bool ChangeState(uint identifier, EAlarmMessageState newState, string authorizationGroup)
        {
            AlarmRecord record;
            EAlarmMessageState oldState;
            lock (BisServer.Lock)
            {
                record = BisServer.Model.AlarmMessages.FirstOrDefault(a => a.Identifier == identifier && a.State != EAlarmMessageState.Deleted);
                if (record == null)
                    return false;
                oldState = record.State;
                record.State = newState;
                record.TimeChanged = DateTime.Now;
                record.User = OperatorName;
                record.AuthorizationGroup = authorizationGroup;
            }
            SendStateChanged(record, oldState);
            return true;
        }

        public void SubscribeAlarmMessages(IAlarmMessageCallbacks callbacks)
        {
            AlarmRecord[] open;
            lock (BisServer.Lock)
            {
                open = BisServer.Model.AlarmMessages.Where(a => a.State != EAlarmMessageState.Deleted).ToArray();
                _AlarmMessageCallbacks = callbacks;
            }
            foreach (AlarmRecord record in open)
                callbacks.OnAlarmMessageStateChanged(EAlarmMessageState.New, record.State, ToAlarmMessage(record), record.TimeChanged, record.User, record.AuthorizationGroup);
        }

        public void UnsubscribeAlarmMessages()
        {
            _AlarmMessageCallbacks = null;
        }

        public void AcceptAlarmMessageAsync(uint identifier, string ipAddresses)
        {
            bool accepted = ChangeState(identifier, EAlarmMessageState.Accepted, null);
            _AlarmMessageCallbacks?.OnAlarmMessageAcceptConfirmed(identifier, accepted);
        }

        public void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId)
        {
            uint[] nonDeleted = identifiers.Where(id => !ChangeState(id, EAlarmMessageState.Deleted, null)).ToArray();
            _AlarmMessageCallbacks?.OnAlarmMessagesDeleteConfirmed(transactionId, string.Join(",", nonDeleted));
        }

        public void DeleteAcceptedAlarmMessage(AlarmMessage message)
        {
            if (!ChangeState(message.Identifier, EAlarmMessageState.Deleted, null))
                _AlarmMessageCallbacks?.OnAlarmMessageError(UNKNOWN_ALARM_MESSAGE);
        }

        public void FreeAlarmMessage(uint identifier)
        {
            if (!ChangeState(identifier, EAlarmMessageState.Accepted, null))
                _AlarmMessageCallbacks?.OnAlarmMessageError(UNKNOWN_ALARM_MESSAGE);
        }

        public void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup)
        {
            if (!ChangeState(message.Identifier, EAlarmMessageState.WorkFlow, authorizationGroup))
                _AlarmMessageCallbacks?.OnAlarmMessageError(UNKNOWN_ALARM_MESSAGE);
        }
    }
}
