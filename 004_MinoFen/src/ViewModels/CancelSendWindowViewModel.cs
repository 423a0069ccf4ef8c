using System;
using System.Timers;
using System.Windows.Input;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.SharedClasses;
using FirstFloor.ModernUI.Presentation;
using MinoFen.Commands;

namespace MinoFen.ViewModels
{
    /// <summary>
    /// Counts sendDelay seconds down, then sends the button's alert through its PanicButtonViewModel.
    /// A cancel before the end stops the count and nothing is sent. Either way Finished is raised
    /// once, and the window that shows this view closes.
    /// </summary>
    public class CancelSendWindowViewModel : NotifyPropertyChanged
    {
        private readonly PanicButtonViewModel pbViewModel;
        private readonly ButtonData sendButton;
        private readonly Timer countdownTimer = new Timer(1000);
        private readonly object finishLock = new object();
        private bool finished;
        private int secondsLeft;

        public event Action Finished;

        public CancelSendWindowViewModel(PanicButtonViewModel pbViewModel, ButtonData sendButton, int sendDelay)
        {
            this.pbViewModel = pbViewModel;
            this.sendButton = sendButton;
            secondsLeft = sendDelay;
            CancelCommand = new DelegateCommand(_ => Cancel());
            countdownTimer.Elapsed += CountdownTick;
            countdownTimer.Start();
        }

        public string AlertTitle => sendButton.AlertTitle;

        public int SecondsLeft
        {
            get { return secondsLeft; }
            private set
            {
                secondsLeft = value;
                OnPropertyChanged("SecondsLeft");
            }
        }

        public ICommand CancelCommand { get; private set; }

        public void Cancel()
        {
            if (!Finish()) return;
            ELogger.Log($"Alert {sendButton.AlertTitle} cancelled with {SecondsLeft} s left.");
        }

        private void CountdownTick(object sender, ElapsedEventArgs e)
        {
            lock (finishLock)
            {
                if (finished) return;
                SecondsLeft = SecondsLeft - 1;
                if (SecondsLeft > 0) return;
            }
            if (!Finish()) return;
            try
            {
                pbViewModel.SendAlert(sendButton);
            }
            catch (Exception ex)
            {
                ELogger.Log(ex, "SendAlert");
            }
        }

        /// <summary>
        /// True for the first of cancel and the end of the count; the later one does nothing.
        /// </summary>
        private bool Finish()
        {
            lock (finishLock)
            {
                if (finished) return false;
                finished = true;
            }
            countdownTimer.Stop();
            countdownTimer.Dispose();
            Finished?.Invoke();
            return true;
        }
    }
}
