/*
 * Tests that drive the running host over SOAP through a basicHttpBinding channel to the service
 * contract. Each test checks both the reply and the side effects: stored rows through fx.Query,
 * and texts and mail through the Appended and Sent helpers taken from DatabaseJobsTests. Being in
 * the "epbws" collection, these tests share one fixture with DatabaseJobsTests and do not run
 * alongside it.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using EpbTests;
using Xunit;
using static ClientService.Tests.DatabaseJobsTests;

namespace ClientService.Tests
{
    // Over SOAP (basicHttpBinding) to the running host.
    [Collection("epbws")]
    public class EpbwsTests
    {
        private readonly EpbwsFixture fx;
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own channel to
        /// EpbwsFixture.ServiceUrl.
        /// </summary>
        private readonly Iepbws ws = new ChannelFactory<Iepbws>(new BasicHttpBinding(), new EndpointAddress(EpbwsFixture.ServiceUrl)).CreateChannel();

        public EpbwsTests(EpbwsFixture fx) => this.fx = fx;

        /// <summary>
        /// Flattens a user into one line. Fields are joined by "|", buttons by ";" and each
        /// button's ButtonId, AlertTitle, IconIndex, HotKeyCode and HotKeyModifier by spaces.
        /// </summary>
        private static string Show(UserData u) => string.Join("|", u.NodeId, u.UserFirstName, u.UserLastName, u.UserDepartment, u.UserLocation,
            u.UserTelephone, u.UserEmail, u.GroupName, u.ButtonIDs, string.Join(";", u.buttons.Select(b => string.Join(" ", b.ButtonId, b.AlertTitle, b.IconIndex, b.HotKeyCode, b.HotKeyModifier))));

        [Fact]
        public void GetUserInfoGivesTheMachinesUserWithButtonsAndNothingForAnUnknownOrInactiveClient()
        {
            // The seeded first machine gives user 1, Ann Lee of group Staff, with buttons 1 and 2
            // on Ctrl+F1 and Ctrl+F2.
            Assert.Equal("1|Ann|Lee|Nursing|Front Desk|555-0101|ann.lee@client.example|Staff|1,2|1 Medical Emergency 1.png F1 Ctrl;2 Security Threat 2.png F2 Ctrl",
                Show(ws.GetUserInfo(EpbwsFixture.ClientGuid, EpbwsFixture.MachineGuid1).Single().nodeuserdata.Single()));
            // An unknown client and an inactive one both give an empty list, not an error.
            Assert.Empty(ws.GetUserInfo("99999999-9999-9999-9999-999999999999", EpbwsFixture.MachineGuid1));
            Assert.Empty(ws.GetUserInfo(EpbwsFixture.InactiveClientGuid, EpbwsFixture.MachineGuid1));
        }

        [Fact]
        public void SetUserInfoStoresTheProfileAndRemUserInfoRemovesTheMachine()
        {
            // This is a machine GUID unlike the seeded ones, and it is removed again at the end of
            // the test.
            const string machine = "aaaaaaaa-0000-0000-0000-000000000009";
            Assert.True(ws.SetUserInfo(new UpdateUserData { ClientGuid = EpbwsFixture.ClientGuid, MachineGuid = machine, UserFirstName = "Cy", UserLastName = "Moe",
                UserDepartment = "IT", UserLocation = "Basement", UserTelephone = "555-0109", UserEmail = "cy@client.example" }));
            // Only the end is compared because NodeId is assigned when the profile is stored. With
            // no group or buttons, the last three fields are empty, which gives "|||".
            Assert.EndsWith("|Cy|Moe|IT|Basement|555-0109|cy@client.example|||", Show(ws.GetUserInfo(EpbwsFixture.ClientGuid, machine).Single().nodeuserdata.Single()));
            Assert.True(ws.RemUserInfo(machine));
            Assert.Empty(ws.GetUserInfo(EpbwsFixture.ClientGuid, machine));
        }

        [Fact]
        public void EventProcessAlertLogsAndTextsOrAlertsTheAdminsAndConfirmLogsTheConfirmation()
        {
            // The event data is comma-separated key=value text, and the button id is appended to
            // it per call.
            string alert = "clientGuid=" + EpbwsFixture.ClientGuid + ",userId=1,machinguid=" + EpbwsFixture.MachineGuid1 + ",buttonId=";
            string mail = null;
            // The outer Sent captures the SMS outbox and the inner Appended captures the mailbox,
            // both around the same EventProcess call.
            Assert.Equal(AlertSms, Sent(fx, () => mail = Appended(fx.Mailbox, () => Assert.True(ws.EventProcess((int)EventType.Alert, alert + "1")))));
            // One email, its receivers as bcc and the button in the subject.
            Assert.Matches("^ID: <\\w+@alerts.example>\nDOMAIN: alerts.example\nFROM: galleRa Button Alert <alert@alerts.example>\nTO: alert@alerts.example\n"
                + "BCC: " + EpbwsFixture.ButtonEmail + "\nSUBJECT: Medical\nMedical help needed .*\n \r\nAnn Lee has pressed the Medical button!", mail);
            // A single "\n----\n" separator means exactly one mail record was written for all
            // receivers.
            Assert.Single(Regex.Matches(mail, "\n----\n"));
            // The newest Events row, by descending EventsId, is the one this alert stored.
            var ev = fx.Query("SELECT EventsId, Description FROM Events ORDER BY EventsId DESC").Rows[0];
            Assert.Equal("Alert process triggered by Ann Lee.  Button name: Medical / Severity: High", ev[1]);
            // A button without SMS or email receivers alerts the admins instead.
            Assert.Equal("", Appended(fx.Mailbox, () => Assert.Equal(AdminSms, Sent(fx, () => ws.EventProcess((int)EventType.Alert, alert + "2")))));

            // A confirmation has its own keys, among them clientId instead of clientGuid and
            // UserId with a capital U.
            Assert.True(ws.EventProcess((int)EventType.Confirm, "clientId=" + EpbwsFixture.ClientGuid + ",buttontitle=Medical Emergency,machinguid="
                + EpbwsFixture.MachineGuid2 + ",firstname=Bob,lastname=Ray,UserId=2,severity=High,GroupName=Staff,Location=Lobby,Department=Security"));
            // The newest ConfirmEvents row must point at the newest Events row and keep the
            // sender's department and group.
            Assert.Equal(new object[] { fx.Query("SELECT EventsId FROM Events ORDER BY EventsId DESC").Rows[0][0], "Confirm process triggered by Bob Ray.  Button name: Medical Emergency / Severity: High", "Security", "Staff" },
                fx.Query("SELECT EventsId, Description, Department, UserGroup FROM ConfirmEvents ORDER BY ConfirmEventsId DESC").Rows[0].ItemArray);
        }

        [Fact]
        public void SendSMSTextsTheNumber()
        {
            Assert.Equal(Sms("galleRa Alert\rTest message from galleRa Service\r", "+15550004444"), Sent(fx, () => Assert.True(ws.SendSMS("+15550004444"))));
        }

        [Fact]
        public void ConfigurationSettingsOfSqlGiveTheMessagingConnectionString()
        {
            Assert.Equal(EpbwsFixture.MessagingConnectionString, ws.ConfigurationSettings("SQL").ConnectionString);
        }

        [Fact]
        public void QueueCarriesAMessageToEachSubscriptionOfTheClientUntilCompleted()
        {
            // Fresh GUIDs keep the topic and the subscription keys apart from anything earlier
            // tests or runs stored.
            string topic = "AlertSub-" + Guid.NewGuid(), client = Guid.NewGuid().ToString(), m1 = client + "-1", m2 = client + "-2";
            Assert.False(ws.IsTopicExists(topic));
            Assert.True(ws.CreateTopic(topic));
            Assert.True(ws.IsTopicExists(topic));

            ws.CreateSubscriptionSQLMessaging(client, m1);
            ws.CreateSubscriptionSQLMessaging(client, m2);
            // The message is stored from machine m1, and both subscriptions of the client receive
            // it.
            ws.SetMessageDetails(new SQLMessageDetails { ClientKey = client, MachineKey = m1, MessageText = "alert-1" });
            // The count of waiting messages comes back as text.
            Assert.Equal("1", ws.CheckMessagesAvailability(m2));
            var message = ws.getMessageByClientSubscription(topic, m2).Single();
            // Common carries the machine key of the sender.
            Assert.Equal("alert-1 " + m1, message.MessageText + " " + message.Common);

            // Completion is per subscription: after it, m2 has nothing waiting while m1 still
            // holds the message.
            ws.CompleteMessage(topic, m2, message.ID.ToString());
            Assert.Equal("0", ws.CheckMessagesAvailability(m2));
            Assert.Empty(ws.getMessageByClientSubscription(topic, m2));
            Assert.Equal("alert-1", ws.getMessageByClientSubscription(topic, m1).Single().MessageText);
        }

        [Fact]
        public void GetMachineReceiversListsOnlyTheReceivingMachine()
        {
            // Only the second machine receives button 1, and no machine receives button 2, which
            // gives an empty string.
            Assert.Equal(EpbwsFixture.MachineGuid2, ws.GetMachineReceivers(EpbwsFixture.ClientGuid, "1"));
            Assert.Equal("", ws.GetMachineReceivers(EpbwsFixture.ClientGuid, "2"));
        }
    }
}
