namespace GalneRex.Classes
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using EpbSharedLib.DispatcherSrvc;
    using EpbSharedLib.Enums;
    using EpbSharedLib.SharedClasses;

    using EventAggregator;

    /// <summary>
    /// An implementation of ZeroMQ Subscriber
    /// </summary>
    public sealed class ZeroMqSubscriber : IDisposable
    {
        private const int ConfirmReceiptEvent = (int)EventTypes.SendConfirmReceipt;

        private const int AppShutdownEvent = (int)EventTypes.ExitApplication;

        private static ISettings objSettings;

        private UserData userInfo;

        private Thread workerThread;

        /// <summary>
        /// This flag is set when Stop is called during a profile update: the worker leaves its
        /// retry loop, and a later Stop, which may come after Dispose, does nothing. It is cleared
        /// when consumption restarts.
        /// </summary>
        private volatile bool exitSubscriptionUpdate;

        private bool exitApplication;

        /// <summary>
        /// Event used to notify worker thread finished
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Lock object
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// A constructor.
        /// </summary>
        public ZeroMqSubscriber()
        {
            // The settings field is static, so each new subscriber replaces the settings used by
            // every instance.
            objSettings = new MachineSettings();

            SetUserData();
            this.Subscribe(ConfirmReceiptEvent, this.HandleConfirmReceipt);
            this.Subscribe(AppShutdownEvent, this.HandleApplicationShutdown);

            // The worker starts inside the constructor, so Consume can run before the caller holds
            // the reference.
            this.StartConsuming();
        }

        /// <summary>
        /// Stop consumer thread.
        /// </summary>
        public void Stop()
        {
            if (this.exitSubscriptionUpdate)
            {
                return;
            }

            // While a profile update is running, or when there is no App instance, Stop sets the
            // flag and signals the worker without waiting for it.
            if (App.Current == null || ((App)App.Current).ProfileUpdateInprogress)
            {
                this.exitSubscriptionUpdate = true;
                this.stopEvent.Set();
                return;
            }

            this.stopEvent.Set();

            try
            {
                // Stop can be called from the worker itself through Consume. Joining the current
                // thread would block forever, so that join is skipped.
                if (this.workerThread != Thread.CurrentThread)
                {
                    this.workerThread.Join();
                }
            }
            catch (Exception exc)
            {
                if (objSettings.VerboseLoggingOn)
                {
                    ELogger.Log(exc.Message);
                }
            }
        }

        /// <summary>
        /// Start consumption of message
        /// </summary>
        public void StartConsuming()
        {
            // Resetting the event before the thread starts means a signal left over from an
            // earlier Stop cannot end the new worker at once.
            this.exitSubscriptionUpdate = false;

            this.stopEvent.Reset();

            this.workerThread = new Thread(this.Consume);
            this.workerThread.Start();
        }

        /// <summary>
        /// Releases all resource used by the <see cref="ZeroMqSubscriber"/> object.
        /// </summary>
        public void Dispose()
        {
            this.stopEvent.Dispose();

            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Handle application termination
        /// </summary>
        /// <param name="obj"> The obj. </param>
        private void HandleApplicationShutdown(EventMessage obj)
        {
            this.exitApplication = true;

            // Stop comes before Dispose because Stop sets the event that Dispose frees. Reversing
            // the order would make Set fail on a disposed handle.
            this.Stop();

            if (objSettings.VerboseLoggingOn)
            {
                ELogger.Log("ZeroMqSubscriber: Processing application shutdown.");
            }

            this.Dispose();
        }

        /// <summary>
        /// Sets the user data from the dispatcher.
        /// </summary>
        private void SetUserData()
        {
            try
            {
                var client = new DispatcherProxy();
                this.userInfo = client.GetUserData(false);
            }
            catch (Exception exc)
            {
                if (objSettings.VerboseLoggingOn)
                {
                    ELogger.Log($"Unable to read user data from dispatcher.\r\n{exc.Message}");
                }
            }
        }

        /// <summary>
        /// The handle confirm receipt.
        /// </summary>
        /// <param name="eventMessage">
        /// The event message.
        /// </param>
        private void HandleConfirmReceipt(EventMessage eventMessage)
        {
            Models.Alert msg = eventMessage.GetValue<Models.Alert>("Dispatch");
            this.SendReceiptConfirmation_Task(msg);
        }

        /// <summary>
        /// The send receipt confirmation_ task.
        /// </summary>
        /// <param name="msg">
        /// The msg.
        /// </param>
        private async void SendReceiptConfirmation_Task(Models.Alert msg)
        {
            try
            {
                // The work runs on the thread pool. Because this method is async void, exceptions
                // are only seen by the catch below, never by the event handler that called it.
                await Task.Run(() => { this.SendReceiptConfirmation(msg); });
            }
            catch (Exception exc)
            {
                if (objSettings.VerboseLoggingOn)
                {
                    ELogger.Log(exc.Message);
                }
            }
        }

        /// <summary>
        /// Sends the receipt confirmation.
        /// </summary>
        /// <param name="msg">
        /// The msg.
        /// </param>
        private void SendReceiptConfirmation(Models.Alert msg)
        {
        }

        /// <summary>
        /// Waits for the user profile and keeps the consumer running until it is stopped.
        /// </summary>
        private void Consume()
        {
            int attempt = 0;

            ((App)App.Current).ProfileUpdateInprogress = true;

            var proxy = new DispatcherProxy();
            UserData usrData = proxy.GetUserDataNoCache();

            // The retry loop ends when data arrives or Stop sets the flag or signals the event.
            // WaitOne(0) only checks the event and does not block.
            while (usrData == null && !this.exitSubscriptionUpdate && !this.stopEvent.WaitOne(0))
            {
                attempt++;
                if (objSettings.VerboseLoggingOn) ELogger.Log($"[{attempt}] Waiting for network connection...");

                Thread.Sleep(3000);

                usrData = proxy.GetUserDataNoCache();

                // This shutdown check runs after the sleep, so an exit can take up to 3 seconds to
                // be noticed. The flag is cleared first so that the Stop below actually signals
                // and joins.
                if (App.Current == null || ((App)App.Current).ShuttingDown)
                {
                    if (App.Current != null)
                    {
                        ((App)App.Current).ProfileUpdateInprogress = false;
                    }

                    this.Stop();
                    return;
                }

                // Every third failed uncached fetch, the cached user data is tried once. The
                // counter resets, so the pattern repeats: 3 uncached attempts, then 1 cached.
                if (attempt == 3)
                {
                    usrData = proxy.GetUserData(false); // Get the cached data after 3 attempts
                    attempt = 0;
                }
            }

            try
            {
                // Without data or button IDs, the worker clears the flag and exits without waiting
                // on the stop event.
                if (usrData == null || string.IsNullOrEmpty(usrData.ButtonIDs))
                {
                    ((App)App.Current).ProfileUpdateInprogress = false;
                    return;
                }
            }
            catch (Exception exc)
            {
                ELogger.Log($"DoConnectAndSubscribe() - if (usrData == null || usrData.buttons == null) -|- {exc.Message}");
            }

            try
            {
                ((App)App.Current).ProfileUpdateInprogress = false;

                // The worker blocks here until Stop sets the event, which keeps the thread alive
                // for Join.
                this.stopEvent.WaitOne();
            }
            catch (Exception exc)
            {
                ELogger.Log(exc, string.Empty);
            }
        }
    }
}
