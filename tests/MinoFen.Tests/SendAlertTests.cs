/*
 * Drives PanicButtonViewModel.SendAlert both directly and through CancelSendWindowViewModel's
 * countdown, with one Recorder acting as publisher, dispatcher proxy and settings. The tests check
 * that a single alert is built from the button and user data and published. It must also be
 * reported as an Alert event with a comma-separated key=value string and pushed as an "alert"
 * notification. A countdown that runs out sends once, while a cancelled one sends nothing.
 */
using System.Collections.Generic;
using System.Threading;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Entities;
using EpbSharedLib.Enums;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using MinoFen.ViewModels;
using Xunit;

namespace MinoFen.Tests
{
    // The send path as the countdown runs it, with a publisher and dispatcher that record what
    // they get (DoButtonAction's window can't open under Mono, so it is not followed here).
    public class SendAlertTests
    {
        private readonly Recorder rec = new Recorder();
        private readonly ButtonData button = new ButtonData { ButtonId = "7", AlertTitle = "Fire", Severity = "High" };

        /// <summary>
        /// All three constructor dependencies are the same Recorder, so every outgoing call ends up
        /// in its lists and fields.
        /// </summary>
        private PanicButtonViewModel NewButton() => new PanicButtonViewModel(rec, rec, rec);

        [Fact]
        public void SendAlert_PublishesReportsAndPushesTheAlertOfTheButton()
        {
            NewButton().SendAlert(button);

            var alert = Assert.Single(rec.Published);
            // ButtonId "7" and NodeId "42" come back as the ints 7 and 42. The sender name joins
            // first and last name, and the machine guid comes from the settings.
            Assert.Equal(new object[] { 7, "Fire", "High", "Ann Lee", "M-1", 42, "Sales" }, new object[]
                { alert.AlertId, alert.AlertTitle, alert.SeverityLevel, alert.SenderName, alert.SenderMachineGuid, alert.SenderId, alert.SenderDepartment });
            // MessageGuid differs on every send, so only its presence is checked.
            Assert.False(string.IsNullOrEmpty(alert.MessageGuid));

            var report = Assert.Single(rec.Reported);
            Assert.Equal(EventType.Alert, report.Key);
            // The report text carries client guid, user id, button id and title, machine guid,
            // first and last name separately, and severity, in this fixed order.
            Assert.Equal("clientGuid=C-1,userId=42,buttonId=7,buttontitle=Fire,machinguid=M-1,firstname=Ann,lastname=Lee,severity=High", report.Value);
            Assert.Equal("alert", rec.PushedType);
            Assert.Same(alert, rec.PushedAlert);
        }

        [Fact]
        public void Countdown_SendsWhenItRunsOut_AndACancelSendsNothing()
        {
            int finished = 0;
            // Both windows start with a countdown of 1 and are expected to raise Finished once
            // each. The first is left to run out; the second is cancelled at once.
            var sent = new CancelSendWindowViewModel(NewButton(), button, 1);
            sent.Finished += () => Interlocked.Increment(ref finished);
            var cancelled = new CancelSendWindowViewModel(NewButton(), button, 1);
            cancelled.Finished += () => Interlocked.Increment(ref finished);
            cancelled.CancelCommand.Execute(null);

            // The wait outlasts the countdown. The extra Cancel afterwards must neither send nor
            // raise Finished again, so the totals stay at one send, one report and two Finished
            // events.
            Thread.Sleep(2500);
            cancelled.Cancel();
            Assert.Single(rec.Published);
            Assert.Single(rec.Reported);
            Assert.Equal(2, finished);
        }

        /// <summary>
        /// Publish and ReportEvent lock because the countdown's send can run off the test thread;
        /// for the same reason finished is counted with Interlocked.
        /// </summary>
        private class Recorder : IMQPublisher, IDispatcherProxy, ISettings
        {
            public UserData User = new UserData { NodeId = "42", UserFirstName = "Ann", UserLastName = "Lee", UserDepartment = "Sales" };
            public List<Alert> Published = new List<Alert>();
            public List<KeyValuePair<EventType, string>> Reported = new List<KeyValuePair<EventType, string>>();
            public string PushedType;
            public object PushedAlert;

            public void Publish(Alert alert) { lock (this) Published.Add(alert); }
            public bool ReportEvent(EventType type, string events) { lock (this) Reported.Add(new KeyValuePair<EventType, string>(type, events)); return true; }
            public void TriggerPushSessionTopicNoticiation(string type, object alert, object confirmation) { PushedType = type; PushedAlert = alert; }
            public UserData GetUserData() => User;
            public string ClientGuid => "C-1";
            public string MachineGuid => "M-1";

            /// <summary>
            /// The members below only satisfy the interfaces and return fixed values.
            /// </summary>
            public void CreateExchangesAndQueues() { }
            public bool IsConnected => true;
            public UserData GetUserData(bool noCache) => User;
            public UserData GetUserDataNoCache() => User;
            public bool SetUserInfo(UpdateUserData data) => true;
            public string getMachineRecievers(string c, string b) => null;
            public ISettings GetSettings() => this;
            public bool IsTopicExists(string t) => true;
            public bool CreateTopic(string t) => true;
            public bool SubscriptionExists(string c, string m) => true;
            public void CreateSubscriptionSQLMessaging(string c, string m) { }
            public void SetMessageDetails(SQLMessageDetails m) { }
            public List<SubscriptionMessages> getMessageByClientSubscription(string t, string s) => null;
            public void CompleteMessage(string t, string s, string id) { }
            public bool VerboseLoggingOn => false;
            public string EpbwsUrl => null;
            public string ApiBaseUrl => null;
            public string SignalRHubUrl => null;
        }
    }
}
