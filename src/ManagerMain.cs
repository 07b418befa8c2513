/*
 * Runs two WCF service hosts, one for the client proxy service and one for the alarm messages
 * service, and their start-up and shutdown. Init creates both hosts from the configuration file
 * and must run before OnStart. OnStart opens them under a lock; if the alarms host has no
 * configured endpoint, it builds one from the client proxy endpoint and writes it into the exe
 * configuration. It then starts the smart client notifications and a periodic connection
 * maintenance loop. OnStop sends the hub logoff, cancels the loop, closes the hosts under the same
 * lock and sets the two events that WaitForShutdown waits on.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Bis.Core;
using BisBase.Core;
using BisClientProxyWcfContracts;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.ServiceModel.Description;
using BisClientProxyWcfServer.PushNotification;
using System.Threading.Tasks;

namespace BisClientProxyWcfServer
{
    class ManagerMain : IWorker
    {
        #region Variables
        /// <summary>
        /// Held by both OnStart and OnStop, so opening and closing the hosts cannot overlap.
        /// </summary>
        private readonly object _lockStartStop = new object();
        private ServiceHost _ClientProxyServiceHost;
        private ServiceHost _AlarmMessagesProxyServiceHost;

        /// <summary>
        /// Set by OnStop once the hosts are closed; _ShutdownToHub is set once the hub logoff task
        /// has finished.
        /// </summary>
        private AutoResetEvent _Shutdown = new AutoResetEvent(false);
        private AutoResetEvent _ShutdownToHub = new AutoResetEvent(false);

        #endregion // Variables

        /// <summary>
        /// Endpoints come from the configuration file. Exceptions are only logged, so a host field
        /// can stay null, which OnStart checks for the client proxy host.
        /// </summary>
        public void Init()
        {
            try
            {
                BisLogger.Instance.WriteNormal("Initialize Wcf services...");

                _ClientProxyServiceHost = new ServiceHost(typeof(ClientProxyService));
                _AlarmMessagesProxyServiceHost = new ServiceHost(typeof(AlarmMessagesProxyService));
            }
            catch (Exception ex)
            {
                var error = string.Format("ManagerMain: exception received during the initialization: {0}", ex.ToString());
                Console.WriteLine(error);
                BisLogger.Instance.WriteError(error);
            }
        }

        /// <summary>
        /// Copies the first endpoint element whose contract is IClientProxyContracts, points the
        /// copy at the alarms contract and address, wraps it in a new service element named after
        /// AlarmMessagesProxyService and appends that to the first services element, so later
        /// starts find a configured endpoint. If no endpoint matches, the file is saved unchanged.
        /// Failures are logged, and the host keeps running with the in-memory endpoint.
        /// </summary>
        private void AddAlarmsServiceConfiguration(ServiceEndpoint alarmsEndpoint)
        {
            try
            {
                System.Configuration.Configuration config =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                XDocument doc = XDocument.Load(config.FilePath);
                // Change client endpoint
                foreach (XElement endPoint in doc.Descendants("endpoint"))
                {
                    // An endpoint element without a contract attribute makes Value throw; the
                    // outer catch logs it and nothing is saved.
                    if (endPoint.Attribute("contract").Value == typeof(BisClientProxyWcfContracts.IClientProxyContracts).ToString())
                    {
                        // The deep copy keeps the binding and other attributes of the client proxy
                        // endpoint.
                        XElement clone = new XElement(endPoint);

                        clone.Attribute("contract").SetValue(alarmsEndpoint.Contract.ContractType.ToString());
                        clone.Attribute("address").SetValue(alarmsEndpoint.Address.Uri.ToString());

                        XElement newService = new XElement("service", clone);
                        newService.SetAttributeValue("name", typeof(AlarmMessagesProxyService).ToString());
                        doc.Descendants("services").First().Add(newService);
                        // Only the first matching endpoint is copied.
                        break;
                    }
                }

                FileAttributes fileAttributes = File.GetAttributes(config.FilePath);
                // Only the ReadOnly bit is cleared, so Save can overwrite the file; the other
                // attributes are kept.
                fileAttributes = fileAttributes & ~FileAttributes.ReadOnly;
                File.SetAttributes(config.FilePath, fileAttributes);
                doc.Save(config.FilePath);
                BisLogger.Instance.WriteNormal("Alarm service configuration '{0}' successfully added in the configuration file '{1}", typeof(AlarmMessagesProxyService).ToString(), config.FilePath);
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteError("AddAlarmsServiceConfiguration: could not update the configuration file: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Created in OnStart once the alarms host is open; cancelled and disposed in OnStop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSourceWCFConManager;

        public void OnStart()
        {
            BisLogger.Instance.WriteNormal("ManagerMain: OnStart");

            {
                // The tracer is set up before either host opens, so the tracing of the services'
                // calls goes to this folder and file.
                WcfTracer.Instance.OutputRoot = @"C:\S3K_Logging\_BisClientProxyWcf";
                WcfTracer.Instance.ActivationRegistryKey = "LogBisClientProxyWcf";
                WcfTracer.Instance.FileName = "BisClientProxyWcfServer.log";
            }

            // A host left null by a failed Init means nothing is started here, and nothing is
            // logged.
            if (_ClientProxyServiceHost != null)
            {
                if (_ClientProxyServiceHost.Description.Endpoints.Count > 0)
                {
                    lock (_lockStartStop)
                    {
                        // These start empty so that a failure message can still be written before
                        // the address is known.
                        string serviceUri = string.Empty;
                        string alarmServiceUri = string.Empty;
                        try
                        {
                            // The address is read before Open, so the error message can name it if
                            // Open fails.
                            serviceUri = _ClientProxyServiceHost.Description.Endpoints.First().Address.ToString();
                            _ClientProxyServiceHost.Open();
                            BisLogger.Instance.WriteDebug("EntitiesProxy WCF Server: Start successfully: " + serviceUri);
                            Console.WriteLine("EntitiesProxy WCF Server: Start successfull: " + serviceUri);
                            BisLogger.Instance.WriteNormal("Entities proxy service:  {0} started !", serviceUri);
                        }
                        catch (Exception ex)
                        {
                            var error = string.Format("Bis Client Proxy WCF Server {0}: Start failed: {1}", serviceUri, ex.Message);
                            Console.WriteLine(error);
                            BisLogger.Instance.WriteError(error);
                        }

                        // This is a separate try, so the alarms host is still started when the
                        // client proxy host fails to open.
                        try
                        {
                            if (_AlarmMessagesProxyServiceHost.Description.Endpoints.Count == 0)
                            {
                                // The alarm message service is new, fallback plan!
                                BisLogger.Instance.WriteWarning("AlarmMessagesProxy WCF Server: no endpoint configuration found, creating a default one using the Bis Client Proxy Enpoint (port+2)");
                                ServiceEndpoint endPoint = _ClientProxyServiceHost.Description.Endpoints.First();
                                string address = endPoint.Address.Uri.ToString();
                                int port = endPoint.Address.Uri.Port + 2;
                                string newAddress = new UriBuilder(address) { Port = port }.Uri.ToString();
                                // The host without endpoints is replaced by a new one that holds
                                // only the derived endpoint.
                                _AlarmMessagesProxyServiceHost = new ServiceHost(typeof(AlarmMessagesProxyService));
                                ServiceEndpoint alarmSEP = _AlarmMessagesProxyServiceHost.AddServiceEndpoint(typeof(IAlarmMessageWcfProcessing), endPoint.Binding, newAddress);
                                AddAlarmsServiceConfiguration(alarmSEP);
                            }
                            alarmServiceUri = _AlarmMessagesProxyServiceHost.Description.Endpoints.First().Address.ToString();
                            _AlarmMessagesProxyServiceHost.Open();
                            BisLogger.Instance.WriteNormal("AlarmMessagesProxy WCF Server: Start successfully: " + alarmServiceUri);
                            Console.WriteLine("AlarmMessagesProxy WCF Server: Start successfull: " + alarmServiceUri);
                            BisLogger.Instance.WriteNormal("AlarmMessagesProxy WCF Server:  {0} started !", alarmServiceUri);

                            //start wcf smart client initialization
                            SmartClientInitialization();
                            cancellationTokenSourceWCFConManager = new CancellationTokenSource();
                            // The interval is in seconds. A missing ConnectionManagerTimerInterval
                            // setting reaches Convert.ToInt32 as null, which gives 0.
                            StartWCFConnectionManageTimer(cancellationTokenSourceWCFConManager.Token,
                            Convert.ToInt32(ConfigurationManager.AppSettings["ConnectionManagerTimerInterval"]));
                        }
                        catch (Exception ex)
                        {
                            var error = string.Format("AlarmMessagesProxy WCF Server: {0}: Start failed: {1}", alarmServiceUri, ex.ToString());
                            Console.WriteLine(error);
                            BisLogger.Instance.WriteError(error);
                        }
                    }
                }
                else
                {
                    var error = string.Format("The WCF Server could not be started, no endpoint found for the service host '{0}' !", _ClientProxyServiceHost.Description.Name);
                    Console.WriteLine(error);
                    BisLogger.Instance.WriteError(error);
                }
            }
        }

        /// <summary>
        /// Start processes related to smart client, This method is called only once when WCF server comes up.
        /// </summary>
        private void SmartClientInitialization()
        {
            // Both tasks are fire-and-forget, so this method returns before they finish. The catch
            // only covers errors raised while scheduling them and setting the culture.
            try
            {
                Resource.Culture = BisCultureHelpers.GetUICulture();
                WcfTracer.Instance.Trace("Resource value for BIS stop msg : " + Resource.NOTIF_BIS_STOP_MSG + " ");

                //Connect to hub to receive signalr event
                Task.Run(async () =>
                {
                    // The hub connection is awaited only inside the task and not by OnStart.
                    await PushService.ConnectHub(false);
                });

                //Send notification to all client For BIS Login if any subscription exists. 
                Task.Run(async () =>
                {
                    // A fault in this task is logged by the continuation below with the inner
                    // exception's message.
                    NotificationSubscriptionManager subscriptionManager = new NotificationSubscriptionManager();

                    if (subscriptionManager.IsSubscriptionExists())
                    {
                       // All subscriptions are deleted after the send, whether or not the
                       // LOGIN_REQUIRED notification was reported as sent.
                       if(await PushNotificationService.SendNotification(NotificationFactory.NotificationType.LOGIN_REQUIRED))
                            BisLogger.Instance.WriteNormal(string.Format("SC {0} notification sent ", NotificationFactory.NotificationType.LOGIN_REQUIRED));
                       
                        subscriptionManager.DeleteAllSubscription();
                        BisLogger.Instance.WriteNormal("SC old subscription deleted");
                    }
                    else
                    {
                        BisLogger.Instance.WriteNormal(string.Format("No subscription exist to send {0} notification", NotificationFactory.NotificationType.LOGIN_REQUIRED));
                    }
                }).ContinueWith(task => BisLogger.Instance.WriteError(task.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch(Exception ex)
            {
                BisLogger.Instance.WriteError(ex.Message);
            }
        
            
        }

        /// <summary>
        /// Blocks until both events are set, that is, until the hosts are closed and the hub logoff
        /// has finished. Because they are AutoResetEvents, each wait resets its event, so a second
        /// call would block again.
        /// </summary>
        public bool WaitForShutdown()
        {
            return _Shutdown.WaitOne() && _ShutdownToHub.WaitOne();
        }

        public void OnStop()
        {
            BisLogger.Instance.WriteNormal("ManagerMain: OnStop");

            // Read before closing. The null-conditionals give null when the host or its endpoints
            // are missing.
            string serviceUri = _ClientProxyServiceHost?.Description.Endpoints.FirstOrDefault()?.Address.ToString();

            //send notification to all smart client about Wcf Server shut down
            Task.Run(async () =>
             {
                 // The hub logoff runs at the same time as the rest of OnStop; the event is set
                 // only after the await returns.
                 await PushService.SendLogOffOnWCFShutdownToHub();
                _ShutdownToHub.Set();
             });

            //Stop the working timer
            if (cancellationTokenSourceWCFConManager != null)
                cancellationTokenSourceWCFConManager.Cancel();

            // Taken after cancelling the loop, so a concurrent OnStart cannot open a host while it
            // is being closed.
            lock (_lockStartStop)
            {
                try
                {
                    // This flag is set before the hosts close.
                    PushService.IsShutdown = true;
                    if (_ClientProxyServiceHost != null)
                    {
                        if (_ClientProxyServiceHost.State == CommunicationState.Opened)
                        {
                            // Shuts down ClientProxyService before its host closes.
                            ClientProxyService.Shutdown();
                            _ClientProxyServiceHost.Close();
                        }
                        // The alarms host is closed only inside the branch where the client proxy
                        // host is not null.
                        if (_AlarmMessagesProxyServiceHost?.State == CommunicationState.Opened)
                            _AlarmMessagesProxyServiceHost.Close();
                    }
                    BisLogger.Instance.WriteNormal("Wcf Server  {0} stopped !", serviceUri);
                }
                catch (Exception ex)
                {
                    BisLogger.Instance.WriteNormal("WCF Server {0}: Stop failed: {1}", serviceUri, ex.Message);
                }
            }
            // Set even when closing failed, because the catch only logs.
            _Shutdown.Set();
            // Disposed after Cancel; the loop has already received the cancellation through its
            // Task.Delay.
            if (cancellationTokenSourceWCFConManager != null)
                cancellationTokenSourceWCFConManager.Dispose();
        }

        /// <summary>
        /// Returns at once; the loop runs on a pool thread. The first pass only waits, and each
        /// later pass runs the maintenance and then waits again. With a delay of 30, maintenance
        /// runs at about 30 s, 60 s and so on.
        /// </summary>
        public void StartWCFConnectionManageTimer(CancellationToken cancellationToken, int delay)
        {
            Task.Run(async () =>
            {
                bool IsFirstLoopCompleted = false;
                while (true)
                {
                    try
                    {
                        if (IsFirstLoopCompleted)
                        {
                            // Expired connections are removed before the remaining ones have their
                            // expiry time updated by the interval, followed by push reconnects and
                            // expiry warnings.
                            ClientProxyService.RemoveExpiredConnection();
                            ClientProxyService.UpdateConnectionExpiryTime(delay);
                            await PushService.CheckExpirationAndReconnect(delay);
                            ClientProxyService.CheckForExpiryWarningNotification();
                        }
                        // Seconds are converted to milliseconds, so 30 gives 30000. Cancellation
                        // during the wait throws TaskCanceledException, which ends the loop.
                        await Task.Delay(delay * 1000, cancellationToken);
                        IsFirstLoopCompleted = true;
                        // This catches a cancellation that comes just after the delay has
                        // completed.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            BisLogger.Instance.WriteNormal("WCF Server StartWCFConnectionManageTimer timer stopped");
                            break;
                        }
                    }
                    catch (TaskCanceledException tc)
                    {
                        BisLogger.Instance.WriteNormal("WCF Server StartWCFConnectionManageTimer timer cancelled"); break;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged and the loop keeps running.
                        BisLogger.Instance.WriteNormal("WCF Server StartWCFConnectionManageTimer error {0}", ex.ToString());
                    }
                }
            });

            // Logged as soon as the task is queued, before the first pass has run.
            BisLogger.Instance.WriteNormal(String.Format("Started WCF connection manage timer and runs periodically every {0} seconds...", delay));
        }
    }
}
