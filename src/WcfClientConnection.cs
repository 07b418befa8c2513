/*
 * Stands between the server and one connected client, forwarding alarm-message callbacks and
 * states callbacks (line conditions, connection state, server status) to that client. Alarm events
 * go either through the WCF AlarmMessageCallbacks channel or, when IsWebClient is set for some of
 * them, to PushService and the push notification service. Three System.Timers timers share the
 * object: a one-minute timer logs how many line-condition notifications were sent, and two
 * ten-second supervision timers ping the states and alarms channels. The Closing flag ties these
 * together: StopAndDisposeTimers sets it, and from then on callbacks, pings and timer restarts are
 * skipped. Shutdown first tells the client, then disposes the timers, then shuts down the proxy.
 */
using System;
using System.Timers;
using Bis.Core;
using BisBase.Core;
using Ixdalin.BIS.AlarmMessageProcessingNet;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyWcfContracts;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace BisClientProxyWcfServer
{
	/// <summary>
	/// The alarm-message layer calls the On... members through IAlarmMessageCallbacks; each one
	/// traces and forwards the event inside a ConnectionTimerStopperStarter scope for the matching
	/// channel type.
	/// </summary>
	public class WcfClientConnection : IAlarmMessageCallbacks
	{
		#region Private member
		/// <summary>
		/// Set at construction, so the first logged interval is measured from the moment the
		/// connection was created.
		/// </summary>
		private DateTime _LastCalculationTime = DateTime.Now;
		private Timer _CalculatePerformanceTimer = new Timer();
		private object _CalculatePerformanceLock = new object();
		/// <summary>
		/// Stays null until IsWebClient is assigned; the getter then turns an unset value into
		/// false.
		/// </summary>
		private bool? _isWebClient = null;
		private Timer _CheckStatesConnectionTimer = new Timer();
		private Timer _CheckAlarmsConnectionTimer = new Timer();
		private object _CheckStatesConnectionLock = new object();
		private object _CheckAlarmsConnectionLock = new object();
		/// <summary>
		/// Count of line-condition notifications sent since the last performance log, always read
		/// and written under _CalculatePerformanceLock.
		/// </summary>
		private int _iNbEvents = 0;
		/// <summary>
		/// One counter serves both the states and alarms pings, so the numbers the client sees run
		/// on across both channels.
		/// </summary>
		private int _PingNumber;
		/// <summary>
		/// Sequence number of the next line-condition packet, carried across calls to
		/// OnLineConditionChanges.
		/// </summary>
		private int _NotificationNb;


		#endregion Private member
		#region Construction

		/// <summary>
		/// Closing is cleared before the supervision timers start, because
		/// StartCheckConnectionTimer does nothing while Closing is true. The performance timer
		/// fires every 60000 ms and the supervision timers every 10000 ms, and all repeat because
		/// AutoReset is left at its default of true.
		/// </summary>
		public WcfClientConnection(BisClientProxyInterfaces.IClientProxy proxy, IBisClientProxyCallBacks callBacks, string sessionId, string clientComputer)
		{
			this.Closing = false;
			this.ClientProxy = proxy;
			this.BisClientProxyCallBacks = callBacks;
			this.SessionId = sessionId;
			this.AlarmMessagesSubscribed = false;
			this.ClientComputer = clientComputer;
			// Performance timer
			_CalculatePerformanceTimer.Interval = 60000;
			_CalculatePerformanceTimer.Elapsed += CalculatePerformance_Elapsed;
			_CalculatePerformanceTimer.Start();
			// CheckConnection timer
			_CheckStatesConnectionTimer.Interval = 10000;
			_CheckStatesConnectionTimer.Elapsed += StatesSupervision_Elapsed;
			_CheckAlarmsConnectionTimer.Interval = 10000;
			_CheckAlarmsConnectionTimer.Elapsed += AlarmsSupervision_Elapsed;
			StartCheckConnectionTimer(ConnectionType.StatesAndAlarms);
		}

		/// <summary>
		/// Shutdown the connection, release the resources.
		/// </summary>
		public void Shutdown()
		{
			// Call the callback with the shutdown message.
			try
			{
				// The client is notified before StopAndDisposeTimers runs. The notification has
				// its own try block, so a failing callback still lets the timers and the proxy be
				// shut down.
				if (this.BisClientProxyCallBacks != null)
				{
					this.BisClientProxyCallBacks.OnServiceShutdown();
				}
				else
				{
					WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, OnServiceShutdown() not called");
				}
			}
			catch (Exception exception)
			{
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, " BisClientProxyWcfServer: exception {0} upon calling OnServiceShutdown()", exception.Message);
			}

			// StopAndDisposeTimers sets Closing, so callbacks that arrive during or after the
			// proxy shutdown are skipped. If ClientProxy is not a
			// BisClientProxyImpl.BisClientProxy, the cast throws an InvalidCastException, which
			// the catch below logs as a warning.
			try
			{
				StopAndDisposeTimers();
				((BisClientProxyImpl.BisClientProxy)this.ClientProxy).Shutdown();
			}
			catch (Exception exception)
			{
				Bis.Core.BisLogger.Instance.WriteWarning(String.Format("{0} | BisClientProxyWcfServer: Shutdown failed: {1}", ClientComputer, exception.Message));
			}
		}

		#endregion Construction
		public string ClientComputer { get; private set; }
		#region Private methods
		/// <summary>
		/// Provides a string representation of the the state transition operation.
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		private string GetCallbackMethodName(EAlarmMessageState state)
		{
			// Used only to label trace output in OnAlarmMessageStateChanged. Any state not listed
			// here is traced with its enum name.
			switch (state)
			{
				case EAlarmMessageState.New: return "New message";
				case EAlarmMessageState.Accepted: return "Message accepted";
				case EAlarmMessageState.Deleted: return "Message deleted";
				case EAlarmMessageState.WorkFlow: return "Message set to workflow";
			}
			return state.ToString();
		}

		/// <summary>
		/// Calculate the performances (Elapsed event of timer, executed every minute)
		/// </summary>
		private void CalculatePerformance_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Takes the same lock as CalculatePerformance, so reading and resetting the count
			// happen as one step. Example: packets of 1000, 1000 and 500 sent within a minute are
			// logged as 2500 events over the measured seconds, and the count goes back to 0. The
			// logged interval is the real time since the last run, not the nominal 60 seconds.
			lock ( _CalculatePerformanceLock )
			{
				var timeElapsed = (DateTime.Now - _LastCalculationTime).TotalSeconds;
				BisLogger.Instance.WriteNormal(String.Format("{0} | OnLineConditionChanges: {1} events in {2} seconds", ClientComputer, _iNbEvents, timeElapsed));
				_iNbEvents = 0;
				_LastCalculationTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Called once per queued packet by OnLineConditionChanges with that packet's size.
		/// </summary>
		public void CalculatePerformance(int nbEventsSent)
		{
			lock ( _CalculatePerformanceLock )
			{
				_iNbEvents += nbEventsSent;
			}
		}

		#region timers

		public enum ConnectionType
		{
			States,
			Alarms,
			StatesAndAlarms
		}

		public void StartCheckConnectionTimer(ConnectionType connectiontype)
		{
			// Once StopAndDisposeTimers has run, the supervision timers are never started again.
			if ( this.Closing ) return;

			switch ( connectiontype )
			{
				case ConnectionType.States:
					lock ( _CheckStatesConnectionLock )
					{
						// The null-conditional is needed because StopAndDisposeTimers sets the
						// timer fields to null under these same locks.
						_CheckStatesConnectionTimer?.Start();
					}
					break;
				case ConnectionType.Alarms:
					lock ( _CheckAlarmsConnectionLock )
					{
						_CheckAlarmsConnectionTimer?.Start();
					}
					break;
				// The two locks are taken one after the other, never nested, so this path holds
				// only one lock at a time.
				case ConnectionType.StatesAndAlarms:
					lock ( _CheckStatesConnectionLock )
					{
						_CheckStatesConnectionTimer?.Start();
					}
					lock ( _CheckAlarmsConnectionLock )
					{
						_CheckAlarmsConnectionTimer?.Start();
					}
					break;
			}
		}

		/// <summary>
		/// Unlike Start, this does not check Closing. After disposal the timer fields are null and
		/// the ?. makes each call a no-op.
		/// </summary>
		public void StopCheckConnectionTimer(ConnectionType connectiontype)
		{
			switch ( connectiontype )
			{
				case ConnectionType.States:
					lock ( _CheckStatesConnectionLock )
					{
						_CheckStatesConnectionTimer?.Stop();
					}
					break;
				case ConnectionType.Alarms:
					lock ( _CheckAlarmsConnectionLock )
					{
						_CheckAlarmsConnectionTimer?.Stop();
					}
					break;
				case ConnectionType.StatesAndAlarms:
					lock ( _CheckStatesConnectionLock )
					{
						_CheckStatesConnectionTimer?.Stop();
					}
					lock ( _CheckAlarmsConnectionLock )
					{
						_CheckAlarmsConnectionTimer?.Stop();
					}
					break;
			}
		}

		/// <summary>
		/// Closing is set first so elapsed handlers and callbacks that test it afterwards stop.
		/// Each timer is stopped, unhooked, disposed and set to null under the lock that Start/Stop
		/// also use, so those methods never act on a disposed timer. A System.Timers Elapsed event
		/// can still run after Stop, which is why the handlers check Closing.
		/// </summary>
		public void StopAndDisposeTimers()
		{
			Closing = true;
			lock ( _CalculatePerformanceLock )
			{
				if ( _CalculatePerformanceTimer != null )
				{
					_CalculatePerformanceTimer.Stop();
					_CalculatePerformanceTimer.Elapsed -= CalculatePerformance_Elapsed;
					_CalculatePerformanceTimer.Dispose();
					_CalculatePerformanceTimer = null;
				}
			}
			lock ( _CheckStatesConnectionLock )
			{
				if ( _CheckStatesConnectionTimer != null )
				{
					_CheckStatesConnectionTimer.Stop();
					_CheckStatesConnectionTimer.Elapsed -= StatesSupervision_Elapsed;
					_CheckStatesConnectionTimer.Dispose();
					_CheckStatesConnectionTimer = null;
				}
			}
			lock ( _CheckAlarmsConnectionLock )
			{
				if ( _CheckAlarmsConnectionTimer != null )
				{
					_CheckAlarmsConnectionTimer.Stop();
					_CheckAlarmsConnectionTimer.Elapsed -= AlarmsSupervision_Elapsed;
					_CheckAlarmsConnectionTimer.Dispose();
					_CheckAlarmsConnectionTimer = null;
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread every ten seconds while the states timer is started.
		/// </summary>
		private void StatesSupervision_Elapsed(object sender, ElapsedEventArgs e)
		{
			if ( this.Closing == false )
			{
				// Creates a ConnectionTimerStopperStarter scope for the States channel type around
				// the ping.
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.States) )
				{
					PingStates();
				}
			}
		}

		private void AlarmsSupervision_Elapsed(object sender, ElapsedEventArgs e)
		{
			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					PingAlarms();
				}
			}
		}

		#endregion timers

		/// <summary>
		/// Ping the connection > OnPing
		/// </summary>
		private void PingStates()
		{
			// With no callback channel, the method returns before tracing or consuming a ping
			// number.
			if (this.BisClientProxyCallBacks == null)
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, States-OnPing() not called");
				return;
			}

			WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "States-OnPing: {0}", _PingNumber);
			try
			{
				// Increment minus one gives the value from before the increment, taken in one
				// atomic step. For example, with _PingNumber at 5, ping 5 is sent and the field
				// becomes 6. The trace above reads the field without the interlock, so under
				// concurrent pings it can show a different number.
				bool returnCallback = BisClientProxyCallBacks.OnPing(System.Threading.Interlocked.Increment(ref _PingNumber) - 1);
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "  States-OnPing returned {0}", returnCallback);
			}
			catch (Exception exception)
			{
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "  States-OnPing exception: {0}", exception.Message);
			}
		}

		/// <summary>
		/// Ping the alarms > OnPing
		/// </summary>
		private void PingAlarms()
		{
			WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "Alarms-OnPing: {0}", _PingNumber);
			try
			{
				// When AlarmMessageCallbacks is null, the trace above is still written but no ping
				// is sent and the counter is left unchanged.
				if (this.AlarmMessageCallbacks != null)
				{
					bool returnCallback = this.AlarmMessageCallbacks.OnPing(System.Threading.Interlocked.Increment(ref _PingNumber) - 1);
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "  Alarms-OnPing returned {0}", returnCallback);
				}
			}
			catch (Exception exception)
			{
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "  Alarms-OnPing exception: {0}", exception.Message);
			}
		}
		#endregion Private methods

		#region Public properties
		public BisClientProxyInterfaces.IClientProxy ClientProxy { get; private set; }
		public Ixdalin.BIS.AlarmMessageProcessingNet.IAlarmMessageProcessing AlarmMessageProcessing { get; private set; }
		public string SessionId { get; private set; }
		public int SessionExpiryTime { get; set; }
		public double SessionExpiryWarningTime { get; set; }
		public string LoginOperatorName { get; set; }
		public DateTime SessionLogonDateTime {get;set;}
		public DateTime SessionLastRefreshDateTime { get; set; }
		public string NotificationSubInfo { get; set; }


		public IBisClientProxyCallBacks BisClientProxyCallBacks { get; private set; }
		public IAlarmMessageWcfCallbacks AlarmMessageCallbacks { get; set; }
		/// <summary>
		/// Reading this property never returns an undefined value: an unset flag becomes false on
		/// first read.
		/// </summary>
		public bool IsWebClient
		{
			get
			{
				if ( !_isWebClient.HasValue ){
                    _isWebClient = false;
                }
                return _isWebClient.Value;
			}
			set
			{
                _isWebClient = value;
			}
		}

		/// <summary>
		/// Set to false in the constructor; only code in this assembly can change it.
		/// </summary>
		internal bool AlarmMessagesSubscribed { get; set; }
		#endregion Public properties

		#region IAlarmMessageCallbacks Members

		public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
		{
			if ( this.Closing == false )
			{
				// The alarm trace is written before the scope is created, and the message
				// identifier is cast to int for it.
				Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(null, ClientComputer, null, "WcfCltConnection  ", GetCallbackMethodName(newState), Bis.Core.AlarmMessagesTracer.AddArg(null, "Id", (int)message.Identifier));
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					// send the callback now 
					try
					{
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageStateChanged, oldState: {0}, newState:{1}, message id:{2}, full name: {3}, timeChanged:{4}, user:{5},authorizationGroup:{6}",
							oldState, newState, message.Identifier, message.AlarmDetector.FullName, timeChanged, user, authorizationGroup);
						// Desktop clients receive the raw callback over WCF. Web clients instead
						// get an AlarmMessageDetail built from the same arguments plus the session
						// id, sent to the push hub.
						if ( IsWebClient == false )
						{
							AlarmMessageCallbacks.OnAlarmMessageStateChanged(oldState, newState, message, timeChanged, user, authorizationGroup);
						}
						else
						{
							AlarmMessageDetail alarmdetail = new AlarmMessageDetail(this.SessionId, message, oldState, newState, timeChanged, user, authorizationGroup);
							WcfTracer.Instance.Trace($"Alarm  with id {message.Identifier} is sent to RealTime service for SessionId {this.SessionId}");
							PushService.SendAlarmStateChangeToHub(alarmdetail);
                            // A push notification is sent only for a change into the New state,
                            // only when notification subscription info exists, and only when the
                            // change is later than SessionLastRefreshDateTime. Example: a change 5
                            // seconds after the last refresh is sent; a change before it is not.
                            if (alarmdetail.AlarmMessageNewState == EAlarmMessageState.New && !String.IsNullOrEmpty(this.NotificationSubInfo) && DateTime.Compare(alarmdetail.TimeChanged, this.SessionLastRefreshDateTime)>0 )
                            {
                                WcfTracer.Instance.Trace($"Alarm  with id {message.Identifier} is sent to push notification service for SessionId {this.SessionId}");
                                PushNotification.PushNotificationService.SendNotification(PushNotification.NotificationFactory.NotificationType.ALARM, new Object[2] { this.NotificationSubInfo, alarmdetail });
                            }
						}
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageStateChanged (returned)");
					}
					catch ( Exception exception )
					{
						// Delivery failures are logged with the session id and not rethrown to the
						// caller.
						BisLogger.Instance.WriteNormal("{0} |ERROR | WcfClientConnection | OnAlarmMessageStateChanged | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "{0} | OnAlarmMessageStateChanged() not called because the channel is closing");
			}
		}

		public void OnAlarmMessageError(int errorCode)
		{
			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					Bis.Core.AlarmMessagesTracer.Instance.WriteRemoteAMCallback(null, ClientComputer, null, "WcfCltConnection  ", "Error", Bis.Core.AlarmMessagesTracer.AddArg(null, "Result", errorCode));
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageError, errorCode: {0}", errorCode);
					// send the callback now 
					try
					{
						// This callback has no web-client branch and always goes through
						// AlarmMessageCallbacks.
						AlarmMessageCallbacks.OnAlarmMessageError(errorCode);
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageError (returned)");
					}
					catch ( Exception exception )
					{
						BisLogger.Instance.WriteNormal("{0} | ERROR | WcfClientConnection | OnAlarmMessageError | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnAlarmMessageError() not called because the channel is closing");
			}
		}

		public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted)
		{
			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageAcceptConfirmed, identifier: {0}, accepted: {1}", identifier, accepted);
					// send the callback now 
					try
					{
						// Same routing as state changes: the WCF callback for desktop clients, or
						// the push hub keyed by SessionId for web clients.
						if ( IsWebClient == false )
						{
							AlarmMessageCallbacks.OnAlarmMessageAcceptConfirmed(identifier, accepted);
						}
						else
						{
							PushService.AlarmMessageAcceptConfirmedToHub(this.SessionId, identifier, accepted);
						}
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessageAcceptConfirmed (returned)");
					}
					catch ( Exception exception )
					{
						BisLogger.Instance.WriteNormal("{0} | ERROR | WcfClientConnection | OnAlarmMessageAcceptConfirmed | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnAlarmMessageAcceptConfirmed() not called because the channel is closing");
			}
		}

		public void OnAddIpToIISAccessListConfirmed(uint transactionId)
		{
			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAddIpToIISAccessListConfirmed, transactionId: {0}", transactionId);
					// send the callback now 
					try
					{
						AlarmMessageCallbacks.OnAddIpToIISAccessListConfirmed(transactionId);
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAddIpToIISAccessListConfirmed (returned)");
					}
					catch ( Exception exception )
					{
						BisLogger.Instance.WriteNormal("{0} | ERROR | WcfClientConnection | OnAddIpToIISAccessListConfirmed | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnAddIpToIISAccessListConfirmed() not called because the channel is closing");
			}
		}

		public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted)
		{
			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessagesDeleteConfirmed, identifier: {0}, non deleted: {1} alarms", transactionId, nonDeleted.Length);
					// send the callback now 
					try
					{
						// Web clients receive the transaction id and the nonDeleted string through
						// the push hub instead of the WCF callback.
						if ( IsWebClient == false )
						{
							AlarmMessageCallbacks.OnAlarmMessagesDeleteConfirmed(transactionId, nonDeleted);
						}
						else
						{
							PushService.AlarmMessageDeleteConfirmedToHub(this.SessionId, transactionId, nonDeleted);
						}
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnAlarmMessagesDeleteConfirmed (returned)");
					}
					catch ( Exception exception )
					{
						BisLogger.Instance.WriteNormal("{0} | ERROR | WcfClientConnection | OnAlarmMessagesDeleteConfirmed | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnAlarmMessagesDeleteConfirmed() not called because the channel is closing");
			}
		}

		public void OnSaveFileConfirmed(uint transactionId)
		{
			// This confirmation goes through BisClientProxyCallBacks, not AlarmMessageCallbacks,
			// yet its scope uses the Alarms channel type.
			if (this.BisClientProxyCallBacks == null)
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, OnSaveFileConfirmed() not called");
				return;
			}

			if ( this.Closing == false )
			{
				using ( new ConnectionTimerStopperStarter(this, ConnectionType.Alarms) )
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnSaveFileConfirmed, transactionId: {0}", transactionId);
					// send the callback now 
					try
					{
						BisClientProxyCallBacks.OnSaveFileConfirmed(transactionId);
						WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnSaveFileConfirmed (returned)");
					}
					catch ( Exception exception )
					{
						BisLogger.Instance.WriteNormal("{0} | ERROR | WcfClientConnection | OnSaveFileConfirmed | {1} | Session '{2}'", ClientComputer, exception.Message, SessionId);
					}
				}
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnSaveFileConfirmed() not called because the channel is closing");
			}
		}

		#endregion IAlarmMessageCallbacks Members

		#region IWcfClientConnection Members

		#region Client Manager callbacks
		public void OnConnectionState(BisClientProxyInterfaces.Authentication.ConnectionState state)
		{
			if (this.BisClientProxyCallBacks == null)
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, States-OnPing() not called");
				return;
			}

			if ( this.Closing == false )
			{
				try
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnConnectionState, state: {0}", state);
					// State callbacks use the States channel type in their scope, unlike the alarm
					// callbacks above.
					using ( new ConnectionTimerStopperStarter(this, ConnectionType.States) )
					{
						BisClientProxyCallBacks.OnConnectionState (state);
					}
				}
				catch ( Exception exception )
				{
					BisLogger.Instance.WriteWarning(String.Format("{0} | BisClientProxyWcfServer: OnConnectionState failed: {1}", ClientComputer, exception.Message));
				}
			}
			else
			{
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnConnectionState() not called because the channel is closing");
			}
		}

		public void OnBisServerStatusChanged(BisClientProxyInterfaces.Authentication.BisServerStatus bisServerStatus)
		{
			if (this.BisClientProxyCallBacks == null)
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, OnBisServerStatusChanged() is not called.");
				return;
			}

			if ( this.Closing == false )
			{
				try
				{
					WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnBisServerStatusChanged, status: {0}", bisServerStatus);
					// Server status changes go to the general log as well as the WCF trace.
					BisLogger.Instance.WriteNormal("OnBisServerStatusChanged, status: {0}", bisServerStatus);
					using ( new ConnectionTimerStopperStarter(this, ConnectionType.States) )
					{
						BisClientProxyCallBacks.OnBisServerStatusChanged(bisServerStatus);
					}
				}
				catch ( Exception exception )
				{
					BisLogger.Instance.WriteWarning(String.Format("{0} | BisClientProxyWcfServer: OnBisServerStatusChanged failed: {1}", ClientComputer, exception.Message));
				}
			}
			else
			{
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnBisServerStatusChanged() not called because the channel is closing");
			}
		}
		#endregion Client Manager callbacks

		/// <summary>
		/// Set to false in the constructor and to true by StopAndDisposeTimers; every callback and
		/// timer handler checks it before doing work.
		/// </summary>
		public bool Closing { get; set; }

		public void OnLineConditionChanges(BisClientProxyInterfaces.Entities.LineConditionChangeNotification[] notifications, int notificationNb)
		{
			if(this.BisClientProxyCallBacks == null)
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "Callback is not configured, States-OnPing() not called");
				return;
			}

			if ( this.Closing == false )
			{
				// notifications is dereferenced here, before the try block.
				WcfTracer.Instance.TraceOutputWithComputer(ClientComputer, "OnLineConditionChanges, {0} notifications, notificationNb:{1}", notifications.Length, notificationNb);
				// send the callback now 
				var connectionNotificationNb = _NotificationNb;
				try
				{
					// Splits the array into packets of at most 1000. Example: 2500 notifications
					// become packets of 1000, 1000 and 500, numbered N, N+1 and N+2, and
					// _NotificationNb ends at N+3. An empty array produces no packets and leaves
					// the counter unchanged.
					int i = 0;
					using ( new ConnectionTimerStopperStarter(this, ConnectionType.States) )
					{
						while ( i < notifications.Length )
						{
							var packet = new System.Collections.Generic.List<BisClientProxyInterfaces.Entities.LineConditionChangeNotification>();
							while ( packet.Count < 1000 )
							{
								packet.Add(notifications[i]);
								i++;
								// Stops a short final packet at the end of the array.
								if ( i == notifications.Length ) break;
							}
							//#2259508 BIS: BIS Server Exception: System.TimeoutException at System.ServiceModel.Dispatcher.DuplexChannelBinder.DuplexRequestContext.CleanupCore(Boolean abort)
							var packetNotificationNb = connectionNotificationNb;
							// Each packet is sent on its own task and the loop does not wait for
							// it. Packets can therefore reach the client concurrently or out of
							// order, each carrying its sequence number.
							Task.Factory.StartNew(() =>
							{
								try
								{
									// No one observes the task, so exceptions are caught and
									// logged here rather than lost.
									BisClientProxyCallBacks.OnLineConditionChanges(packet.ToArray(), packetNotificationNb);
								}
								catch ( Exception exp )
								{
									BisLogger.Instance.WriteWarning($"{ClientComputer} | BisClientProxyWcfServer: OnLineConditionChanges - Exception in sending notification connectionNotificationNb : {packetNotificationNb}, error : {exp.ToString()}");
								}
							});
							// Counts packets when they are queued, not when delivery is confirmed.
							CalculatePerformance(packet.Count);
							connectionNotificationNb++;
						}
					}
				}
				catch ( Exception exception )
				{
					BisLogger.Instance.WriteWarning(String.Format("{0} | BisClientProxyWcfServer: OnLineConditionChanges failed: {1}", ClientComputer, exception.Message));
				}
				// Written back even after an exception, so numbering resumes after the last packet
				// that was queued.
				_NotificationNb = connectionNotificationNb;
			}
			else
			{
				WcfTracer.Instance.TraceWithComputer(ClientComputer, "OnLineConditionChanges() not called because the channel is closing");
			}
		}
		#endregion IWcfClientConnection Members
	}
}
