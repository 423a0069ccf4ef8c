/*
 * Runs the tray side of the client. It takes message-queue publisher and consumer objects from a
 * Ninject bootstrapper, starts consuming once the button IDs for the current user are known, and
 * sends receipt confirmations for alerts. Startup, reconnection and profile changes all go through
 * one-shot System.Timers timers that end in StartConsuming, which blocks in GetButtonIds until
 * user data arrives, the app shuts down or Stop sets Stopping. Confirmations flow from the
 * SendConfirmReceipt event through SendReceiptConfirmation to SendConfirmToServer, which pushes a
 * notice and reports a CSV event through the dispatcher proxy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using GalneRex.Classes;
using GalneRex.Commands;
using GalneRex.Views;
using EpbSharedLib;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Enums;
using EpbSharedLib.Entities;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using EpbSharedLib.Utilities;
using EventAggregator;
using FirstFloor.ModernUI.Presentation;
using Hardcodet.Wpf.TaskbarNotification;
using MinoFen;
using Ninject;
using Timer = System.Timers.Timer;

namespace GalneRex.ViewModels
{
    /// <summary>
    /// A UI-friendly wrapper for a TaskbarIcon object.
    /// </summary>
    class NotifyIconViewModel : NotifyPropertyChanged
    {
        private readonly ISettings objSettings;
        /// <summary>
        /// Created in Init and used both to create exchanges on connect and to check the connection
        /// in Consume, which returns early while it reports no connection.
        /// </summary>
        public IMQPublisher publisher;
        private readonly IDispatcherProxy objProxy;

        private MqConfig MqConfig;
        private readonly App theApp;
        /// <summary>
        /// Set by Stop and cleared by StartConsuming. GetButtonIds checks it before each wait, so
        /// another thread can end that wait.
        /// </summary>
        public bool Stopping;

        /// <summary>
        /// Static, so one dictionary is shared by every instance and refilled on each confirmation.
        /// </summary>
        private static Dictionary<string, string> dictEvent;

        private IMQConsumer consumer;

        /// <summary>
        /// Must run first in the constructor: publisher and consumer come from the container it
        /// initializes, and dictEvent is recreated here.
        /// </summary>
        public void Init()
        {
            IocBootstrapper bootstrapper = new IocBootstrapper();

            bootstrapper.Initialize();
            dictEvent = new Dictionary<string, string>();
            publisher = bootstrapper.Container.Get<IMQPublisher>();
            consumer = bootstrapper.Container.Get<IMQConsumer>();
        }

        /// <summary>
        /// Comma-separated list, split on commas in Consume.
        /// </summary>
        private string buttonIDs = string.Empty;
        /// <summary>
        /// Stays true until the first successful broker connection.
        /// </summary>
        public bool InitialStart = true;

        /// <summary>
        /// Initializes a new instance of the NotifyIconViewModel class.
        /// </summary>
        public NotifyIconViewModel(ISettings settings, IDispatcherProxy dispatcherProxy)
        {
            Init();
            ELogger.LogMethodStart(); 

            objSettings = settings;
            objProxy = dispatcherProxy;
            // theApp must be set before GetMqSettings, which reads its tray icon on retry passes.
            theApp = (App) Application.Current;

            ShowMainWindowCommand = new NotifyIconCommandProcessor(this, SharedCommands.TrayIcon.ShowMainWindow);
            ExitAppCommand = new NotifyIconCommandProcessor(this, SharedCommands.TrayIcon.ExitApplication);


            GetMqSettings();
                
            // Confirmations raised elsewhere with an alert under the Dispatch key arrive here
            // through HandleConfirmReceipt.
            EventAggregatorExtensions.Subscribe(this, (int)EventTypes.SendConfirmReceipt, HandleConfirmReceipt);

            ELogger.Log("Processing User info.");
            // Returns at once, because consuming starts about a second later on a timer thread.
            ProcessUserInfo();


            ELogger.LogMethodEnd();
        }

        #region start claasses

        private void GetMqSettings()
        {
            const int MillisecondsToWait = 6000;
            var retryCount = 0;
            var continueRetrying = true;

            while (continueRetrying)
            {
                // Has the user tried to load a few times?
                if (retryCount > 0)
                {
                    TaskbarIcon trayIconFrame = theApp.NotifyIcon;
                    trayIconFrame.CloseBalloon();
                    // On a retry pass the previous balloon is closed first so the count shown is
                    // current. The thread then sleeps MillisecondsToWait milliseconds.
                    trayIconFrame.ShowBalloonTip("Loading", "Loading settings (" + retryCount + ")...", trayIconFrame.Icon, false);
                    ELogger.Log($"{retryCount} - Retrying GetUserInfo in {MillisecondsToWait} seconds.");
                    Thread.Sleep(MillisecondsToWait);
                }

                continueRetrying = false;
            }
        }

        internal void OnProfileChange()
        {
            if (objSettings.VerboseLoggingOn) ELogger.Log("\r\n\r\nUserInfo has been updated. Reprocessing started...");
            if (objSettings.VerboseLoggingOn) ELogger.Log("\r\n\r\nStopping consumer thread...");

            // Disposes the consumer and sets Stopping, which also ends any GetButtonIds wait still
            // running at its next check.
            Stop();
            // Reprocessing is deferred by 500 ms on a one-shot timer instead of running inline.
            var tmr = new Timer { Interval = 500 };
            tmr.Elapsed += ProcessAfterProfileMods;
            tmr.Start();
        }

        private void ProcessAfterProfileMods(object sender, ElapsedEventArgs e)
        {
            try
            {
                ((Timer)sender).Stop();
                ((Timer)sender).Dispose();
                // The timer is stopped and disposed above so this runs only once, and the work is
                // moved onto the UI thread. If the consumer still reports a connection,
                // ProcessUserInfo schedules a fresh start one second later; otherwise consuming
                // restarts directly on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (consumer.IsConnected)
                    {
                        ProcessUserInfo();
                    }
                    else
                    {
                        StartConsuming();
                    }
                });
            }
            catch (Exception ex)
            {
                ELogger.Log($"ProcessAfterProfileMods: {ex.Message}");
            }
        }

        private void HandleConfirmReceipt(EventAggregator.EventMessage eventMessage)
        {
            // Reads the same Dispatch key the alert handlers publish under. This read sits outside
            // the try, so a failure here is not caught by the handler below.
            var alert = eventMessage.GetValue<Models.Alert>("Dispatch");
            try
            {
                SendReceiptConfirmation(alert, publisher);
            }
            catch (Exception e)
            {
                if (objSettings.VerboseLoggingOn)
                {
                    ELogger.Log(e.Message);
                }
            }
        }

        /// <summary>
        /// The user identity fields stay null when the proxy returns no user data. ConfirmSenderId
        /// comes from a separate DispatcherProxy and is null if that lookup fails.
        /// </summary>
        private void SendReceiptConfirmation(Models.Alert msg, IMQPublisher mQPublisher)
        {
            var tconfirm = new Models.AlertConfirmation();

            tconfirm.MessageGuid = msg.MessageGuid;
            tconfirm.buttontitle = msg.AlertTitle;
            tconfirm.clientId = objSettings.ClientGuid.ToString();
            tconfirm.machineguid = objSettings.MachineGuid.ToString();
            tconfirm.severity = msg.SeverityLevel;
            tconfirm.MessageGuid = msg.MessageGuid;
            tconfirm.confirmationdateTime = DateTime.Now;
            UserData temp = objProxy.GetUserData();
            if (temp != null)
            {
                tconfirm.UserId = temp.NodeId;
                tconfirm.lastname = temp.UserLastName;
                tconfirm.firstname = temp.UserFirstName;
            }
            tconfirm.ConfirmSenderId = GetMachineId();

            try
            {
                SendConfirmToServer(tconfirm);
            }
            catch (Exception ex)
            {
                ELogger.Log(ex, "");
            }
        }

        private void SendConfirmToServer(Models.AlertConfirmation tempObj)
        {
            try
            {
                // The push notice is sent before the dictionary is built, so it goes out even when
                // no user data is available.
                objProxy.TriggerPushSessionTopicNoticiation("confirm", null, tempObj);
                // Cleared first because the dictionary is static and Add throws on a key that
                // already exists.
                dictEvent.Clear();
                var userData = objProxy.GetUserData();
                if (userData != null)
                {
                    //"clientId|buttontitle|machguid|UserId|lastname| firstname | severity|GroupName|Location|Department";
                    dictEvent.Add("clientId", tempObj.clientId);
                    dictEvent.Add("buttontitle", tempObj.buttontitle);
                    dictEvent.Add("machinguid", tempObj.machineguid);
                    dictEvent.Add("firstname", tempObj.firstname);
                    dictEvent.Add("lastname", tempObj.lastname);
                    dictEvent.Add("UserId", tempObj.UserId);
                    dictEvent.Add("severity", tempObj.severity);
                    dictEvent.Add("GroupName", userData.GroupName);
                    dictEvent.Add("Location", userData.UserLocation);
                    dictEvent.Add("Department", userData.UserDepartment);
                }

                // With no user data the dictionary is empty when it is serialized and reported.
                objProxy.ReportEvent(EventType.Confirm, dictEvent.ToCsv());
            }
            catch (Exception e)
            {
                ELogger.Log($"SendAlertToServer: {e.Message}");
            }
        }

        #endregion



        #region Message Bus

        private void MessageBus_Connected()
        {
            ELogger.Log("Connected to MQ Server...");
            InitialStart = false;
            // Exchanges and queues are created on every connect, before the success event is sent
            // on the UI thread.
            publisher.CreateExchangesAndQueues();

            Application.Current.Dispatcher.Invoke(() =>
            {
                EventAggregatorExtensions.Send(this, (int)EventTypes.ConnectToServerSuccess);
            });

            // Consuming starts two seconds later on a one-shot timer thread, so the connect
            // handler returns without waiting for user data.
            Timer tmrConnectToServer = new Timer { Interval = 2000 };
            tmrConnectToServer.Elapsed += DoStartConsuming;
            tmrConnectToServer.Start();
        }
        /// <summary>
        /// One-shot timer. The balloon is suppressed while a process named minoFen is open,
        /// but consuming starts either way.
        /// </summary>
        private void DoStartConsuming(object sender, ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            ((Timer)sender).Dispose();

            TaskbarIcon trayIconFrame = theApp.NotifyIcon;
            if (!Helpers.IsProcessOpen("minoFen"))
            {
                trayIconFrame.CloseBalloon();
                trayIconFrame.ShowBalloonTip("Connected", $"Connected to talviZa server.", trayIconFrame.Icon, false);
            }

            StartConsuming();
        }

        private void MessageBus_Disconnected()
        {
            ELogger.Log("Connection to MQ Server lost...");
            TaskbarIcon trayIconFrame = theApp.NotifyIcon;
            // Stop runs before the balloon and the event, so the consumer is disposed and any
            // button-ID wait ends.
            Stop();
            if (!Helpers.IsProcessOpen("minoFen"))
            {
                trayIconFrame.CloseBalloon();
                trayIconFrame.ShowBalloonTip("Disconnected", $"Unable to connect to talviZa server!", trayIconFrame.Icon, false);

            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                EventAggregatorExtensions.Send(this, (int)EventTypes.SendingDisconnectMsg);
            });
        }
        #endregion

        private UserData GetUserInfo()
        {
            UserData userData = null;
            try
            {
                // Uses a new DispatcherProxy instead of objProxy and asks for user data with
                // false. Any exception gives null.
                DispatcherProxy srvcClient = new DispatcherProxy();
                userData = srvcClient.GetUserData(false);
            }
            catch (Exception e)
            {
                if (objSettings.VerboseLoggingOn) ELogger.Log($"Unable to read user data from dispatcher.\r\n{e.Message}");
            }
            return userData;
        }

        private string GetMachineId()
        {
            try
            {
                // Also builds its own DispatcherProxy. Missing settings and an exception both give
                // null.
                var proxy = new DispatcherProxy();
                var settings = proxy?.GetSettings();

                return settings?.MachineGuid;
            }
            catch (Exception e)
            {
                if (objSettings.VerboseLoggingOn) ELogger.Log($"Unable to read user data from dispatcher.\r\n{e.Message}");
            }

            return null;
        }

        public void StartConsuming()
        {
            // A restart after Stop waits for the user data again.
            Stopping = false;
            // Can block for a long time, because GetButtonIds sleeps in 3-second steps until it
            // gets user data. Stopping is reset above so that this loop is not skipped.
            buttonIDs = GetButtonIds();
            if (objSettings.VerboseLoggingOn) ELogger.Log("\r\n\r\nStarting consumer thread...\nUsing button Id's: " + buttonIDs);
            Consume();
        }

        private void Stop()
        {
            try
            {
                // Stopping is set only if Dispose returns without throwing. A null consumer still
                // sets it.
                consumer?.Dispose();
                Stopping = true;
            }
            catch (Exception e)
            {
                ELogger.Log(e.Message);
            }
        }

        /// <summary>
        /// If the first fresh read has user data with empty ButtonIDs, the loop is skipped and an
        /// empty string is returned. With no user data, it polls every 3 s until user data arrives
        /// and returns its ButtonIDs. Every 10th attempt, about 30 s in, it goes through the cached
        /// path and then leaves the loop with whatever that returns, possibly empty.
        /// </summary>
        private string GetButtonIds()
        {
            var userInfo = objProxy.GetUserDataNoCache();

            var counter = 0;

            if (userInfo != null && !string.IsNullOrEmpty(userInfo.ButtonIDs))
                return userInfo.ButtonIDs;

            var response = string.Empty;

            // The loop runs only while no user data has been read, so data that arrives with empty
            // ButtonIDs ends it at once.
            while (userInfo == null && !Stopping)
            {
                counter++;
                if (objSettings.VerboseLoggingOn) ELogger.Log($"[{counter}] Waiting for network connection...");
                Thread.Sleep(3000); //Sleep for 3 seconds;
                userInfo = objProxy.GetUserDataNoCache();
                // Checked after every sleep: if the application is gone or shutting down,
                // consuming is stopped and an empty list is returned.
                if (Application.Current == null || ((App)Application.Current).ShuttingDown)
                {
                    Stop();
                    return string.Empty;
                }
                if (counter == 10)
                {
                    //Going through cache will force a login attempt to the server
                    userInfo = objProxy.GetUserData(false);
                    counter = 0;

                    if (userInfo == null || string.IsNullOrEmpty(userInfo.ButtonIDs))
                    {
                        break;
                    }
                    else
                    {
                        response = userInfo.ButtonIDs;
                        break;
                    }
                }
            }
            // Example: if the cached read at the tenth attempt returns user data whose ButtonIDs
            // is null, the loop breaks and the result falls through to response, an empty string.
            // If a read returns ButtonIDs "1,2", the result is "1,2".
            return userInfo?.ButtonIDs ?? response;
        }

        private void Consume()
        {
            if (!publisher.IsConnected)
            {
                ELogger.Log("Not connected to MQ. Exiting consumer.");
                return;
            }

            try
            {
                // An empty button-ID string gives null here, not an empty array.
                var temps = !string.IsNullOrEmpty(buttonIDs)
                    ? buttonIDs.Split(',')
                    : null;
            }
            catch (Exception ex)
            {
                ELogger.Log(ex, "");
            }
        }

        private void AlertHandler(object sender)
        {
            Alert temp = sender as Alert;
            // A MessageGuid of update_receiver is a profile-change signal. It restarts consuming
            // through OnProfileChange and is not published or stored as an alert.
            if (temp.MessageGuid.Equals("update_receiver"))
            {
                OnProfileChange();
                return;
            }

            ((App)Application.Current).AlertAudioEnabled = true;
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"talviZa", "AlertsList.xml");

            // Tagged as Monitor before it is published and written to the list file.
            temp.AlertMsgSource = MessageSource.Monitor;

            // Published under the Dispatch key, the same key HandleConfirmReceipt reads.
            EventAggregatorExtensions.Send(this, (int)EventTypes.ProcessNewAlert, new KeyValuePair<string, object>("Dispatch", temp));

            // Written to AlertsList.xml in a talviZa subfolder of the common application data
            // folder.
            AlertsListHelpers.UpdateAlertsListXml(path, temp);
            // HandleAlertMessage runs the same steps but does not create this view model.
            new AlertViewViewModel(temp);
        }

        private void ProcessUserInfo()
        {
            // One-second one-shot timer, so StartConsuming then runs on a timer thread, not on the
            // UI thread.
            var tmr = new Timer {Interval = 1000};
            tmr.Elapsed += DoProcessUserInfo;
            tmr.Start();
        }

        private void DoProcessUserInfo(object sender, ElapsedEventArgs e)
        {
            ((Timer)sender).Stop();
            ((Timer)sender).Dispose();

            StartConsuming();
        }

        #region Commands

        /// <summary>
        /// Gets the command to exit this application.
        /// </summary>
        public ICommand ExitAppCommand { get; private set; }

        /// <summary>
        /// Gets the command to show the main window.
        /// </summary>
        public ICommand ShowMainWindowCommand { get; private set; }
        #endregion

        #region Methods

        public void ShowMainWindow()
        {
            if (Application.Current.MainWindow == null)
            {
                // The main window is created on first use and reused after that. Topmost keeps it
                // above other windows.
                Application.Current.MainWindow = new MainWindow();
            }
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Topmost = true;
        }

        public void ExitApplication()
        {
            // Stop disposes the consumer and sets Stopping, and the button-ID poll also checks
            // ShuttingDown, so a pending wait ends.
            Stop();

            ((App)Application.Current).ShuttingDown = true;

            EventAggregatorExtensions.Send(this, (int)EventTypes.ExitApplication);

            GC.SuppressFinalize(this);
        }
        #endregion

        public EventHandler MqConnected { get; set; }

        private void HandleAlertMessage(object msg)
        {
            Alert temp = msg as Alert;
            if (temp.MessageGuid.Equals("update_receiver"))
            {
                OnProfileChange();
                return;
            }

            ((App)Application.Current).AlertAudioEnabled = true;
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"talviZa", "AlertsList.xml");

            temp.AlertMsgSource = MessageSource.Monitor;

            // Published under the same Dispatch key that HandleConfirmReceipt reads.
            EventAggregatorExtensions.Send(this, (int)EventTypes.ProcessNewAlert, new KeyValuePair<string, object>("Dispatch", temp));

            AlertsListHelpers.UpdateAlertsListXml(path, temp);
        }

    }
}
