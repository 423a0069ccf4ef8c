/*
 * Tests that call the service's classes in-process against the fixture's database. They check
 * outgoing text and mail by measuring what one action appends to the fixture's outbox or mailbox
 * file, and they check stored rows by querying the fixture. The "epbws" collection gives these
 * tests and EpbwsTests one shared EpbwsFixture, so the two classes never run in parallel over the
 * same files and tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Web;
using EpbTests;
using Xunit;

namespace ClientService.Tests
{
    /// <summary>
    /// xUnit builds one EpbwsFixture for every class marked [Collection("epbws")], passes it to
    /// their constructors and runs those classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("epbws")]
    public class EpbwsCollection : ICollectionFixture<EpbwsFixture> { }

    // In-process (settings from App.config) against the stand-in.
    [Collection("epbws")]
    public class DatabaseJobsTests
    {
        private readonly EpbwsFixture fx;

        public DatabaseJobsTests(EpbwsFixture fx) => this.fx = fx;

        // What act appends to the file: the SMS outbox, or the Mailgun stand-in's mailbox.
        internal static string Appended(string file, Action act)
        {
            // The file must already exist, since FileInfo.Length throws FileNotFoundException for
            // a missing file. The text is cut at the earlier length, so only what act added is
            // returned.
            long before = new FileInfo(file).Length;
            act();
            return File.ReadAllText(file).Substring((int)before);
        }

        internal static string Sent(EpbwsFixture fx, Action act) => Appended(fx.SmsOutbox, act);

        /// <summary>
        /// Builds the record the outbox holds for each receiver, in the order given. For example,
        /// Sms("hi", "+1") gives "FROM: +15550001000\nTO: +1\nID: 123456789\nhi\n----\n".
        /// </summary>
        internal static string Sms(string text, params string[] to) =>
            string.Concat(to.Select(n => "FROM: +15550001000\nTO: " + n + "\nID: 123456789\n" + text + "\n----\n"));

        /// <summary>
        /// The alert body's lines are separated by \r, and it goes to the fixture's two SMS numbers
        /// in that order.
        /// </summary>
        internal static readonly string AlertSms = Sms("galleRa Alert\rMedical Emergency\rMedical help needed\rAnn Lee\rLoc: Front Desk\rDept: Nursing\rPhone: 555-0101\r",
            EpbwsFixture.SmsNumber1, EpbwsFixture.SmsNumber2);

        /// <summary>
        /// The expected admin text, sent to three fixed numbers in the order listed.
        /// </summary>
        internal static readonly string AdminSms = Sms("Critical Failure Message From galleRaService ClientGuid: " + EpbwsFixture.ClientGuid,
            "+15550009001", "+15550009002", "+15550009003");

        /// <summary>
        /// userId is a string and defaults to "1", the seeded user these tests use.
        /// </summary>
        private static AlertSender Sender(int buttonId, string userId = "1") =>
            new AlertSender { clientGuid = EpbwsFixture.ClientGuid, userId = userId, buttonId = buttonId.ToString() };

        [Fact]
        public void GetUserInfoAnswersAGetOfUserDataWithTheKeysInTheQuery()
        {
            // WebServiceHost exposes the service over plain HTTP for this test only. It is closed
            // in finally, so port 8090 is freed even when the assertion fails.
            var host = new WebServiceHost(typeof(epbws), new Uri("http://127.0.0.1:8090/"));
            host.Open();
            try
            {
                // The client and machine keys travel in the query string, and the JSON is checked
                // for the seeded first name.
                string json = new WebClient().DownloadString("http://127.0.0.1:8090/UserData?clientGUID=" + EpbwsFixture.ClientGuid + "&machineGUID=" + EpbwsFixture.MachineGuid1);
                Assert.Contains("\"UserFirstName\":\"Ann\"", json);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void AlertWhoseEmailTheMailApiRefusesIsNotReportedAsSent()
        {
            // The private static mailgunKey field is swapped by reflection for "key-refused",
            // which the test expects to make SendExternalMessage return false.
            var key = typeof(ExternalMessage).GetField("mailgunKey", BindingFlags.NonPublic | BindingFlags.Static);
            object configured = key.GetValue(null);
            key.SetValue(null, "key-refused");
            try
            {
                Assert.False(new ExternalMessage().SendExternalMessage(Sender(1)));
            }
            finally
            {
                // Restoring the saved value matters because the field is static, so later tests in
                // the process would otherwise send with the refused key.
                key.SetValue(null, configured);
            }
        }

        [Fact]
        public void ResetPasswordEmailGoesToTheAddressWithTheLogin()
        {
            // Only the mail this one call adds to the mailbox is checked, so earlier mail does not
            // affect the result.
            string mail = Appended(fx.Mailbox, () => new ExternalMessage().SendResetPasswordEmail("cy@client.example", "cy.moe", "Temp-123"));
            Assert.Contains("\nBCC: cy@client.example\nSUBJECT: galleRa password reset\n", mail);
            Assert.Contains("Username: cy.moe", mail);
        }

        [Fact]
        public void LogEventOfAnUnknownUserStoresNothingAndDoesNotThrow()
        {
            // The Events row count is taken before and after, so the test holds whatever rows
            // other tests have already stored.
            int count = fx.Query("SELECT EventsId FROM Events").Rows.Count;
            new LogHandler().LogEvent(Sender(1, "999"));
            Assert.Equal(count, fx.Query("SELECT EventsId FROM Events").Rows.Count);
        }

        [Fact]
        public void TestClientGuidAcceptsOnlyAnActiveKnownClient()
        {
            // There are three cases: the active seeded client, the seeded inactive client and a
            // GUID that is not stored at all.
            var dc = new DataClass();
            Assert.True(dc.TestClientGuid(EpbwsFixture.ClientGuid));
            Assert.False(dc.TestClientGuid(EpbwsFixture.InactiveClientGuid));
            Assert.False(dc.TestClientGuid("99999999-9999-9999-9999-999999999999"));
        }

        [Fact]
        public void ErrorCatchAndLogActivityStoreTheirRows()
        {
            new ErrHandler().ErrorCatch("tests", "epbws", "Cat", "intro-x1", "detail-x1");
            new LogHandler().LogActivity("tests", "epbws", "Cat", "activity-x1");
            // fx.Query takes the SQL and then parameter names and values in turn. The stored
            // ClientsId comes back as the text "1".
            Assert.Equal(new object[] { "tests", "1", "epbws", "Cat", "detail-x1" },
                fx.Query("SELECT AppName, ClientsId, UserIdName, Category, MessageDetails FROM ErrorLog WHERE MessageIntro = @intro", "@intro", "intro-x1").Rows[0].ItemArray);
            Assert.Single(fx.Query("SELECT ActivityLogId FROM ActivityLog WHERE AppName = @app AND MessageDetails = @details", "@app", "tests", "@details", "activity-x1").Rows);
        }
    }
}
