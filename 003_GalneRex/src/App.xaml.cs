/*
 * Receives alerts from a queue consumer and a SignalR connection, and both feed
 * Consumer_RaiseAlert. That method drops alerts sent by this machine unless loopback is on. It
 * also drops alerts whose receiver list from the dispatcher proxy lacks this machine's GUID. An
 * "update_receiver" alert refreshes the tray icon's profile. Any other alert is appended to a
 * shared XML list and shown in a topmost window on the UI thread. The constructor resolves
 * settings and the proxy before it starts the consumer, OnStartup builds the tray icon and opens
 * SignalR, and the ExitApplication event disposes the consumer and shuts the application down.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media;
using GalneRex.Classes;
using GalneRex.Pages;
using GalneRex.ViewModels;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Entities;
using EpbSharedLib.Enums;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using EpbSharedLib.SignalR;
using EpbSharedLib.Utilities;
using EventAggregator;
using Hardcodet.Wpf.TaskbarNotification;
using MinoFen;
using Ninject;


namespace GalneRex
{
    public partial class App : Application, IDisposable
    {
        /// <summary>
        /// Static, and assigned in the constructor before the consumer starts, so alert handling
        /// and OnStartup can read it.
        /// </summary>
        private static ISettings objSettings;
        public TaskbarIcon NotifyIcon;
        public bool AlertAudioEnabled;
        public Alert AlertMessage = new Alert();
        public bool ProfileUpdateInprogress;
        public bool ShuttingDown;

        private MainWindowViewModel viewModel;
        private IDispatcherProxy objProxy;
        /// <summary>
        /// Set only from the LoopbackMode app setting; when true, alerts sent by this machine are
        /// processed instead of skipped.
        /// </summary>
        private bool loopbackMode = false;

        private NodeData[] result;
        private ReceiverSignalR signalRService;

        private DateTime startTime = DateTime.Now;


        private App()
        {

            // The container built here supplies the consumer, settings and proxy used below.
            var bootstrapper = new IocBootstrapper();
            bootstrapper.Initialize();

            var consumer = bootstrapper.Container.Get<IMQConsumer>();
            consumer.RaiseAlert += Consumer_RaiseAlert;
            this.Subscribe((int)EventTypes.ExitApplication, e => consumer.Dispose()); // exit stops the consumer that listens
            var receiverSettings = new MachineSettings();
            // A machine GUID "abc" gives the queue name "abc_Reciever"; the spelling is part of
            // the name the consumer listens on.
            string queueName = $"{receiverSettings.MachineGuid}_Reciever";

            // The comparison ignores case, so "True" enables loopback; a missing value or any
            // other text leaves it false.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["LoopbackMode"]))
            {
                if (ConfigurationManager.AppSettings["LoopbackMode"].ToLower() == "true")
                {
                    loopbackMode = true;
                }
            }


            objSettings = bootstrapper.Container.Get<ISettings>();

            objProxy = bootstrapper.Container.Get<IDispatcherProxy>();

            // Started once the settings and proxy that Consumer_RaiseAlert reads are set.
            consumer.Start(new string[] { "AlertSub" }, new string[] { queueName }); // This is the queue we are listening to.
        }

        /// <summary>
        /// Runs on the consumer's and SignalR's callbacks rather than the UI thread, so all window
        /// and tray work below goes through Dispatcher.Invoke.
        /// </summary>
        private void Consumer_RaiseAlert(Alert alert)
        {
            ELogger.Log($"Consumer_RaiseAlert called - AlertId: {alert.AlertId}, AlertTitle: {alert.AlertTitle}, SenderMachineGuid: {alert.SenderMachineGuid}");

            // Loopback mode: process alerts from this machine if loopback is enabled
            if (!loopbackMode && alert.SenderMachineGuid == objSettings.MachineGuid)
            {
                ELogger.Log($"Skipping alert: Alert is from same machine (SenderMachineGuid: {alert.SenderMachineGuid})");
                return;
            }

            var bReceiverRequired = false;
            // The receivers string is searched as plain text. For receivers "AAA,BBB" and a
            // MachineGuid of "bbb", both are upper-cased and the check is true. A null or empty
            // list leaves bReceiverRequired false, so the alert is skipped.
            var receivers = objProxy.getMachineRecievers(objSettings.ClientGuid, alert.AlertId.ToString());
            if (!string.IsNullOrEmpty(receivers))
            {
                bReceiverRequired = receivers.ToUpper().Contains(objSettings.MachineGuid.ToUpper());
                ELogger.Log($"Receiver check - MachineGuid in receivers list: {bReceiverRequired}, Receivers: {receivers}");
            }
            else
            {
                ELogger.Log($" No receivers list returned for AlertId: {alert.AlertId}");
            }

            if (!bReceiverRequired)
            {
                ELogger.Log($"Skipping alert: This machine is not in the receivers list for AlertId: {alert.AlertId}");
                return;
            }

            ELogger.Log($"Alert is required for this machine. Processing alert...");

            // This control message only triggers a profile refresh and never opens an alert
            // window.
            if (alert.MessageGuid.Equals("update_receiver"))
            {
                ELogger.Log($"Processing update_receiver message");
                Current.Dispatcher.Invoke(() =>
                {
                    // Without a tray icon (before OnStartup sets it) there is no profile to refresh.
                    var vm = NotifyIcon?.DataContext as NotifyIconViewModel;
                    vm?.OnProfileChange();
                });
                return;
            }

            ELogger.Log($"Displaying alert window - AlertId: {alert.AlertId}, Title: {alert.AlertTitle}");
            /// Show the alert window.

            Current.Dispatcher.Invoke(() =>
            {
                // Set for every displayed alert.
                AlertAudioEnabled = true;
                // The list lives under the machine-wide application data folder, so it is shared
                // by all users of the machine.
                var alerts = Path.Combine(
                       Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                       "talviZa", "AlertsList.xml");

                // Set before the XML update so the stored entry carries this source.
                alert.AlertMsgSource = MessageSource.FromEmail;
                AlertsListHelpers.UpdateAlertsListXml(alerts, alert);
                this.Send(EventMessages.AlertsXmlFile_Updated); // the main window's grid rereads the list
                AlertMessage = alert; // the view builds its first view model from it
                AlertView alertView = new AlertView()
                {
                    DataContext = new AlertViewViewModel(alert)
                };
                var alertWindow = new Window()
                {
                    Background = new SolidColorBrush(Color.FromArgb(255, 37, 37, 38)),
                    Foreground = Brushes.WhiteSmoke,
                    Height = 500,
                    Width = 600,
                    Content = alertView,
                    Topmost = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // Subscribed before Show so the view's closing logic runs whenever the window is
                // closed.
                alertWindow.Closing += alertView.WindowOnClosing;
                alertWindow.Show();
                ELogger.Log($"Alert window displayed successfully - AlertId: {alert.AlertId}");
            });
        }

        /// <summary>
        /// Being async void, the await on SignalR lets startup return while the connection opens,
        /// and exceptions after it are not seen by the caller.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Checked before base.OnStartup and before the tray icon exists, so a second instance
            // shuts down without showing anything.
            if (Helpers.ProcessIsRunning("galleRaReceiver"))
            {
                
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);

            if (objSettings.VerboseLoggingOn)
            {
                ELogger.Log("Application starting...");
            }


            this.Subscribe((int)EventTypes.ExitApplication, HandleApplicationShutdown);

            // FindResource throws if the "NotifyIcon" resource is not defined in the application
            // resources.
            NotifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            NotifyIcon.DataContext = new NotifyIconViewModel(objSettings, objProxy);


            viewModel = new MainWindowViewModel();

            this.Subscribe((int)EventTypes.ProcessNewAlert, HandleShowAlertMessage);
            
            // Initialize SignalR connection to receive alerts
            ELogger.Log($"🔌 Initializing SignalR connection...");
            ELogger.Log($"🔌 ClientGuid: {objSettings.ClientGuid}, MachineGuid: {objSettings.MachineGuid}");
            // SignalR alerts go through the same handler as queue alerts, so they get the same
            // sender and receiver filtering.
            signalRService = new ReceiverSignalR(objSettings, Consumer_RaiseAlert);
            await signalRService.InitializeSignalRConnection();
            // A failed connection is only logged; the queue consumer started in the constructor
            // keeps receiving.
            if (signalRService.IsConnected)
            {
                ELogger.Log($"✅ SignalR initialization completed successfully. Receiver is ready to receive alerts.");
            }
            else
            {
                ELogger.Log($"⚠️ SignalR initialization completed but connection is not established. Alerts may not be received.");
            }

            if (objSettings.VerboseLoggingOn)
            {
                ELogger.Log("Application started.");
            }
        }

        /// <summary>
        /// Runs on the same ExitApplication event that disposes the queue consumer.
        /// </summary>
        private void HandleApplicationShutdown(EventAggregator.EventMessage obj)
        {
            NoSleep.Stop();
            NotifyIcon?.Dispose();
            Current.Shutdown();
        }

        /// <summary>
        /// Errors from disposing SignalR are swallowed so that base.OnExit always runs.
        /// </summary>
        protected override async void OnExit(ExitEventArgs e)
        {
            if (signalRService != null)
            {
                try
                {
                    await signalRService.DisposeAsync();
                }
                catch
                {
                }
            }
            base.OnExit(e);
        }



        public void Dispose()
        {
            AlertMessage?.Dispose();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Replaces AlertMessage with the event's "Dispatch" value; if reading it throws, the
        /// previous alert is kept.
        /// </summary>
        void HandleShowAlertMessage(EventAggregator.EventMessage eventMessage)
        {
            try
            {
                AlertMessage = eventMessage.GetValue<Alert>("Dispatch");
            }
            catch
            {
                // ignored
            }
        }
    }
}
