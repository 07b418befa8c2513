using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using Bis.Core;
using BisBase.Core;
using BisClientProxyWcfContracts;
using BisClientProxyInterfaces;
using Ixdalin.BIS.AlarmMessageProcessingNet;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyWcfServer
{
    /// <summary>
    /// Implemetantion of the WCF client proxy alarm messages service
    /// The whole system/alarm message processing has been included back to the client proxy WCF service
    /// </summary>
    /// The Instance context mode has to be PerSession because it must be possible to identify the client process that is associated
    /// to the call, otherwise it is not possible to know which alarm message processing should be calls
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class AlarmMessagesProxyService : BisClientProxyWcfContracts.IAlarmMessageWcfProcessing
    {
        #region Members

        /// <summary>
        /// Only filled in by SubscribeAlarmMessages when the session is found. Until then every
        /// trace in this class is written with a null computer name.
        /// </summary>
        string _ClientComputer;
        /// <summary>
        /// Key into the shared connection list of ClientProxyService. SetSessionId or
        /// SubscribeAlarmMessages must run before any other operation, because each operation looks
        /// the connection up by this value on every call.
        /// </summary>
        string _ClientProxySession;

        /// <summary>
        /// Raised by any operation whose forwarded call throws. Nothing in this class lowers it
        /// again, so once set it stays set unless the NeedsReconnects setter clears it.
        /// </summary>
        private bool _NeedsReconnects;
        #endregion // Members

        /// <summary>
        /// Read by Ping. The setter is the only way to clear a raised flag.
        /// </summary>
        public bool NeedsReconnects
        {
            get { return _NeedsReconnects; }
            set { _NeedsReconnects = value; }
        }

        /// <summary>
        /// Unlike ClientProxyService.SetSessionId, the id is stored without checking that a
        /// connection exists. An unknown id only shows up later as an "unknown session-id" error.
        /// </summary>
        public void  SetSessionId(string sessionId)
        {
            _ClientProxySession = sessionId;
            WcfTracer.Instance.Trace(" SetSessionId Smart client: {0}", sessionId);
        }

        #region IAlarmMessageWcfProcessing Members

        /// <summary>
        /// Sends a command with the identifier of a system message to be the current message in all clients
        /// </summary>
        /// <param name="identifier">System message identifier</param>
        /// <param name="ipAddresses">Semicolon delimited list of IP addresses</param>
        public void AcceptAlarmMessageAsync(uint identifier, string ipAddresses)
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "AcceptAlarmMessageAsync, identifier: {0}, ipAddresses: {1}", identifier, ipAddresses);

            // The connection is looked up on each call instead of being cached, so a session
            // removed by logoff or expiry is treated as unknown right away.
            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                // The using scope wraps the forwarded call and is disposed on every exit path,
                // including when the exception below is caught.
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    // AddArg calls nest to build the argument list, innermost first. The uint id
                    // is cast to int in an unchecked context, so an id of 4294967295 is traced as
                    // -1.
                    AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null,
                       "WcfClientsManager ", "Accept alarm message",
                       AlarmMessagesTracer.AddArg(
                       AlarmMessagesTracer.AddArg(null,
                       "Id", (int)identifier), "IP addresses", ipAddresses));

                    // Failures are not returned to the caller as faults. They are logged and
                    // reported through the reconnect flag, which makes the next Ping return false.
                    try
                    {
                        connection.ClientProxy.AlarmMessages.AcceptAlarmMessageAsync(identifier, ipAddresses);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) in WcfClientsManager | AcceptAlarmMessageAsync | {1}", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                }
            }
            else
            {
                // An unknown session is only logged, and the caller sees a normal return.
                BisLogger.Instance.WriteError("WcfClientsManager | AcceptAlarmMessageAsync | Unknown session-id: {0}", _ClientProxySession);
            }
        }

        /// <summary>
        /// Sends a command to the system/alarm message processing to be added the IIS. This method must be called by managers 
        /// or authorized operators.
        /// The system/alarm message processing will notify all connected manager clients or operators
        /// using a IAuthentication.AddIpToIISAccessList callback.
        /// Clients are expected to response by calling the
        /// IAuthentication.AddIpToIISAccessListConfirmed.
        /// </summary>
        /// <param name="transactionId">Transaction identifier</param>
        /// <param name="ipAddress">IP addresses to be added</param>
        public void AddIpToIISAccessListAsync(uint transactionId, string ipAddress)
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "AddIpToIISAccessListAsync: ipAddress: {0}", ipAddress);

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null, 
                        "WcfClientsManager ", "Add IP to IIS access list",
                        AlarmMessagesTracer.AddArg(null, "IP address", ipAddress));
                    try
                    {
                        // This call goes to the Authentication part of the proxy, not to
                        // AlarmMessages.
                        connection.ClientProxy.Authentication.AddIpToIISAccessListAsync(transactionId, ipAddress);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) inWcfClientsManager | AddIpToIISAccessListAsync | {1}", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                    // This callback trace sits after the try, so it is written whether or not the
                    // forwarded call threw.
                    AlarmMessagesTracer.Instance.WriteRemoteAMCallback(null, connection.ClientComputer, null, "WcfClientsManager ", "IP address added to IIS access list",
                                AlarmMessagesTracer.AddArg(null, "IP address", ipAddress));
                }
            }
            else
            {
                BisLogger.Instance.WriteError("BisClientProxyWcfServer: AddIpToIISAccessListAsync, unknown sessionid: {0}", _ClientProxySession);
            }
        }

        /// <summary>
        /// Accepted system/alarm message that has not been filled must be deleted using this method
        /// </summary>
        /// <param name="message">The system/alarm message</param>
        public void DeleteAcceptedAlarmMessage(AlarmMessage message)
        {
            // message must not be null. Identifier is read here, outside any try, so a null
            // message ends the call with an exception before the lookup.
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "DeleteAcceptedAlarmMessage, identifier: {0}", message.Identifier);

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null,
                       "WcfClientsManager ", "Delete accepted alarm message",
                       AlarmMessagesTracer.AddArg(null, "Id", (int)message.Identifier));
                    try
                    {
                        connection.ClientProxy.AlarmMessages.DeleteAcceptedAlarmMessage(message);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) inWcfClientsManager | DeleteAcceptedAlarmMessage | {1}", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                }
            }
            else
            {
                BisLogger.Instance.WriteError("BisClientProxyWcfServer: DeleteAcceptedAlarmMessage, unknown sessionid: {0}", _ClientProxySession);
            }
        }


        /// <summary>
        /// Sends a list of system/alarm messages to the system/alarm message processing 
        /// to be deleted from all clients and the system. This is an asynchrone method, the
        /// final delete indication for the system/alarm message is called
        /// via the callback
        /// </summary>
        /// <param name="identifiers">List of system/alarm message identifiers</param>
        /// <param name="transactionId">Transaction identifier</param>
        public void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId)
        {
            // identifiers must not be null, since its Length is read before anything else.
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "DeleteAlarmMessagesAsync, NB identifiers: {0}, transactionId: {1}", identifiers.Length, transactionId);

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    try
                    {
                        connection.ClientProxy.AlarmMessages.DeleteAlarmMessagesAsync(identifiers, transactionId);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) in WcfClientsManager | DeleteAlarmMessagesAsync | {1}", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                }
            }
            else
            {
                BisLogger.Instance.WriteError("WcfClientsManager | AcceptAlarmMessageAsync | Unknown session-id: {0}", _ClientProxySession);
            }
        }

        /// <summary>
        /// Frees up the system/alarm message in the alarm message processing.
        /// The system/alarm message will be automatically set to the state Accepted.
        /// This method may only be called after having received a system/alarm message via a IAlarmMessageCallbacks.FillAlarmMessage callback
        /// </summary>
        /// <param name="identifier">The system/alarm message</param>
        public void FreeAlarmMessage(uint identifier)
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "FreeAlarmMessage", new object[] { });

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    try
                    {
                        // The trace is inside the try, so an exception from the tracer also raises
                        // the reconnect flag.
                        AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null,
                            "WcfClientsManager ", "Free alarm message", AlarmMessagesTracer.AddArg(null, "Id", (int)identifier));

                        connection.ClientProxy.AlarmMessages.FreeAlarmMessage(identifier);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) in WcfClientsManager | FreeAlarmMessage | {1} | Session '{2}'", 
                                                      connection.ClientComputer, ex.Message, _ClientProxySession);                        
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                    
                }
            }
            else
            {
                BisLogger.Instance.WriteError("BisClientProxyWcfServer: FreeAlarmMessage, unknown sessionid: {0}", _ClientProxySession);
            }
        }

        /// <summary>
        /// Releases a system/alarm message from the current processing to the Acknowledge state in the workflow
        /// </summary>
        /// <param name="message">System/alarm message</param>
        /// <param name="authorizationGroup">Authorization group of the operator handling the system/alarm message</param>
        public void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup)
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "SetAlarmMessageToWorkflow", new object[] { });

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    try
                    {
                        // message.Identifier is read inside the try here, so a null message raises
                        // the reconnect flag instead of failing the call.
                        AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null,
                            "WcfClientsManager ", "Set alarm message to workflow", AlarmMessagesTracer.AddArg(
                            AlarmMessagesTracer.AddArg(null, "Id", (int)message.Identifier), "Authorization group",authorizationGroup));

                        connection.ClientProxy.AlarmMessages.SetAlarmMessageToWorkflow(message, authorizationGroup);
                    }
                    catch (Exception ex)
                    {
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) in WcfClientsManager | SetAlarmMessageToWorkflow | {1} | Session '{2}'", connection.ClientComputer, ex.Message, _ClientProxySession);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        _NeedsReconnects = true;
                    }
                }
            }
            else
            {
                BisLogger.Instance.WriteError("BisClientProxyWcfServer: SetAlarmMessageToWorkflow, unknown sessionid: {0}", _ClientProxySession);
            }

        }

        /// <summary>
        /// Subscribes for the alarm messages, all the callbacks will be sent to the calling client
        /// </summary>
        public void SubscribeAlarmMessages(String clientproxySession)
        {
            // Stored before the lookup, so later calls on this instance use this session even when
            // it turns out to be unknown.
            _ClientProxySession =  clientproxySession;
            
            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(clientproxySession);
            if (connection != null)
                _ClientComputer = connection.ClientComputer;
            // Traced after the lookup so that the entry carries the computer name when the session
            // is known.
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "SubscribeAlarmMessages, clientproxySession: {0}", clientproxySession);

            // The callback channel is taken from the current operation, so alarm callbacks go to
            // the channel that called subscribe. The callback and the two confirmation handlers
            // are assigned before the subscribe attempt and stay assigned if it fails.
            if (connection != null)
            {
                //Register the alarm messages as a callback service for this client
                connection.AlarmMessageCallbacks = OperationContext.Current.GetCallbackChannel<IAlarmMessageWcfCallbacks>();

                //Register for Add Ip To IIS Access List Callback
                connection.ClientProxy.Authentication.OnAddIpToIISAccessListConfirmedHandler = new BisClientProxyInterfaces.Authentication.OnAddIpToIISAccessListConfirmed(connection.OnAddIpToIISAccessListConfirmed);

                //Register for OnSaveFileConfirmed callback
                connection.ClientProxy.Documents.OnSaveFileConfirmedHandler = new BisClientProxyInterfaces.Documents.OnSaveFileConfirmed(connection.OnSaveFileConfirmed);


                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    BisLogger.Instance.WriteNormal("{0} | WcfClientsManager | SubscribeAlarmMessages | Session '{1}'", connection.ClientComputer, _ClientProxySession);

                    AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null, 
                        "WcfClientsManager ", "Subscribe for alarm messages", null);
                    try
                    {
                        // AlarmMessagesSubscribed is set only after the subscribe returns.
                        // UnsubscribeAlarmMessages and ClientProxyService.LogoffConnection check
                        // it before unsubscribing.
                        connection.ClientProxy.AlarmMessages.SubscribeAlarmMessages(connection);
                        connection.AlarmMessagesSubscribed = true;
                        if (connection.IsWebClient)
                            BisLogger.Instance.WriteNormal("Sessionid '{0}' subscribed for alarmMessages from  smart client {1} ", _ClientProxySession, connection.ClientComputer);

                    }
                    catch (Exception ex)
                    {
                        (connection.ClientProxy as BisClientProxyImpl.BisClientProxy).EmergencyLogoff();
                        // Unlike the other operations, a failed subscribe logs the client off the
                        // proxy. It is reported to the caller as a FaultException rather than
                        // through the reconnect flag.
                        BisLogger.Instance.WriteError("{0} |  Exception in WcfClientsManager | SubscribeAlarmMessages exception: {1} ", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                        throw new FaultException(ex.Message);
                    }
                }
            }
            else
            {
                // No fault is raised for an unknown session, so the caller cannot tell this apart
                // from success.
                BisLogger.Instance.WriteError("WcfClientsManager | SubscribeAlarmMessages | Unknown session-id: {0}", clientproxySession);
            }
        }

        /// <summary>
        /// Unsubscribes for the alarm messages
        /// </summary>
        public void UnsubscribeAlarmMessages()
        {
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "UnsubscribeAlarmMessages", new object[] { });

            WcfClientConnection connection = ClientProxyService.GetSessionIdConnection(_ClientProxySession);
            if (connection != null)
            {
                using (new ConnectionTimerStopperStarter(connection, WcfClientConnection.ConnectionType.Alarms))
                {
                    BisLogger.Instance.WriteNormal("{0} | WcfClientsManager | UnsubscribeAlarmMessages", connection.ClientComputer);
                    AlarmMessagesTracer.Instance.WriteRemoteAMProcessing(connection.ClientComputer, null, null,
                        "WcfClientsManager ", "Unsubscribe for alarm messages", null);

                    // Returns inside the using scope after tracing, and the scope is still
                    // disposed.
                    if (!connection.AlarmMessagesSubscribed)
                        return;

                    try
                    {
                        connection.ClientProxy.AlarmMessages.UnsubscribeAlarmMessages();
                        // Cleared only on success, so a failed unsubscribe is attempted again by
                        // ClientProxyService.LogoffConnection.
                        connection.AlarmMessagesSubscribed = false;
                    }
                    catch (Exception ex)
                    {
                        // This failure is logged but does not raise the reconnect flag, so Ping is
                        // not affected.
                        BisLogger.Instance.WriteError("{0} | Exception (Needs reconnect) in WcfClientsManager | UnsubscribeAlarmMessages | {1}", connection.ClientComputer, ex.Message);
                        BisLogger.Instance.WriteNormal(ex.ToString());
                    }
                }
            }
            else
            {
                BisLogger.Instance.WriteError("WcfClientsManager | UnsubscribeAlarmMessages | Unknown session-id: {0}", _ClientProxySession);
            }
        }
        #endregion // IAlarmMessageWcfProcessing Members

        /// <summary>
        /// Reports the inverse of the reconnect flag: after one failed forwarded call, every later
        /// Ping returns false. pingNumber is only traced.
        /// </summary>
        public Boolean Ping(Int32 pingNumber)
        {
            Boolean result = !_NeedsReconnects;
            WcfTracer.Instance.TraceInputWithComputer(_ClientComputer, "Alarms-Ping: {0}, result: {1}", pingNumber, result);
            return result;
        }
    }
}
