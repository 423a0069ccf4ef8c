using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Entities;
using EpbSharedLib.Enums;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using EpbSharedLib.Utilities;
using FirstFloor.ModernUI.Presentation;
using MinoFen.Commands;
using MinoFen.Views;
using Ninject;

namespace MinoFen.ViewModels
{
    /// <summary>
    /// One panic button. A click (or its hotkey, through ButtonsHelper) opens the CancelSendWindow
    /// countdown; when it runs out, SendAlert publishes the alert, reports the event to the server
    /// and hands it to the push library.
    /// </summary>
    public class PanicButtonViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Seconds the CancelSendWindow counts down before the alert is sent.
        /// </summary>
        public const int SendDelay = 5;

        private readonly IMQPublisher publisher;
        private readonly IDispatcherProxy objProxy;
        private readonly ISettings objSettings;
        private string buttonContent;
        private string buttonId;
        private string buttonImage;

        public event Action<PanicButtonViewModel> ExecuteButtonEvent;

        /// <summary>
        /// Takes the publisher, proxy and settings from the container App built at its start.
        /// </summary>
        public PanicButtonViewModel()
        {
            var container = ((App)Application.Current).Container;
            publisher = container.Get<IMQPublisher>();
            objProxy = container.Get<IDispatcherProxy>();
            objSettings = container.Get<ISettings>();
            ButtonCommand = new DelegateCommand(_ => ExecuteButton());
        }

        public PanicButtonViewModel(IMQPublisher publisher, IDispatcherProxy dispatcherProxy, ISettings settings)
        {
            this.publisher = publisher;
            objProxy = dispatcherProxy;
            objSettings = settings;
            ButtonCommand = new DelegateCommand(_ => ExecuteButton());
        }

        public string ButtonContent
        {
            get { return buttonContent; }
            set { buttonContent = value; OnPropertyChanged("ButtonContent"); }
        }

        public string ButtonId
        {
            get { return buttonId; }
            set { buttonId = value; OnPropertyChanged("ButtonId"); }
        }

        public string ButtonImage
        {
            get { return buttonImage; }
            set { buttonImage = value; OnPropertyChanged("ButtonImage"); }
        }

        public ICommand ButtonCommand { get; private set; }

        private void ExecuteButton()
        {
            ExecuteButtonEvent?.Invoke(this);
            DoButtonAction(int.Parse(ButtonId));
        }

        /// <summary>
        /// Finds the button in the user data and opens its countdown window; closing that window
        /// cancels the alert as its Cancel button does.
        /// </summary>
        public void DoButtonAction(int butId)
        {
            var userData = objProxy.GetUserData();
            var sendButton = userData?.buttons?.FirstOrDefault(b => b.ButtonId == butId.ToString());
            if (sendButton == null)
            {
                ELogger.Log($"DoButtonAction: button {butId} is not in the user data.");
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var view = new CancelSendWindow(this, sendButton, SendDelay);
                var countdown = (CancelSendWindowViewModel)view.DataContext;
                var window = new Window
                {
                    Title = sendButton.AlertTitle,
                    Content = view,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Topmost = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                countdown.Finished += () => window.Dispatcher.BeginInvoke((Action)window.Close);
                window.Closed += (s, e) => countdown.Cancel();
                window.Show();
            });
        }

        /// <summary>
        /// Sends the alert of a button: published on the queue, reported to the server (which logs
        /// it and sends its SMS and email), and pushed to the client's topic.
        /// </summary>
        public void SendAlert(ButtonData sendButton)
        {
            var userData = objProxy.GetUserData();
            if (userData == null)
            {
                ELogger.Log($"SendAlert: no user data, alert {sendButton.AlertTitle} not sent.");
                return;
            }

            var alert = BuildAlert(userData, sendButton);
            publisher.Publish(alert);
            if (!objProxy.ReportEvent(EventType.Alert, BuildAlertSender(userData, sendButton).ToCsv()))
                ELogger.Log($"SendAlert: the server did not take the event of alert {alert.MessageGuid}.");
            objProxy.TriggerPushSessionTopicNoticiation("alert", alert, null);
            ELogger.Log($"Alert {alert.AlertTitle} sent, message {alert.MessageGuid}.");
        }

        private Alert BuildAlert(UserData userData, ButtonData sendButton)
        {
            int.TryParse(userData.NodeId, out int senderId);
            return new Alert
            {
                AlertId = int.Parse(sendButton.ButtonId),
                AlertDateTime = DateTime.Now,
                AlertGuid = Guid.NewGuid().ToString(),
                MessageGuid = Guid.NewGuid().ToString(),
                AlertTitle = sendButton.AlertTitle,
                SeverityLevel = sendButton.Severity,
                SenderName = userData.UserFirstName + " " + userData.UserLastName,
                SenderMachineName = Environment.MachineName,
                SenderMachineGuid = objSettings.MachineGuid,
                SenderLocation = userData.UserLocation,
                SenderDepartment = userData.UserDepartment,
                SenderTelephone = userData.UserTelephone,
                SenderEmail = userData.UserEmail,
                SenderId = senderId
            };
        }

        /// <summary>
        /// The keys are AlertSender's property names, which the server reads back with ToValueByKey.
        /// </summary>
        private Dictionary<string, string> BuildAlertSender(UserData userData, ButtonData sendButton)
        {
            return new Dictionary<string, string>
            {
                { "clientGuid", objSettings.ClientGuid },
                { "userId", userData.NodeId },
                { "buttonId", sendButton.ButtonId },
                { "buttontitle", sendButton.AlertTitle },
                { "machinguid", objSettings.MachineGuid },
                { "firstname", userData.UserFirstName },
                { "lastname", userData.UserLastName },
                { "severity", sendButton.Severity }
            };
        }
    }
}
