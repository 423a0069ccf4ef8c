/*
 * Tests of EpbSharedLib against the running epbws host and the database of EpbwsFixture. They
 * cover DispatcherProxy calls, delivery of an alert through SqlPublisher and SqlConsumer, caching
 * of user data, storage of confirmations and push-topic notification. Asynchronous delivery is
 * checked with WaitFor, which polls a condition until a deadline. Every test that changes shared
 * data either restores it in finally or works on fresh keys. LocalTests needs no server: it covers
 * config override, failure to connect and the in-process Subscribe/Send messaging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Entities;
using EpbSharedLib.Enums;
using EpbSharedLib.MQ;
using EpbSharedLib.SharedClasses;
using EpbSharedLib.SignalR;
using EpbSharedLib.Utilities;
using EpbTests;
using EventAggregator;
using galleRaPushTech.ClientInterface.galleRaBusinessEntities;
using PushTechnology.ClientInterface.Client.Features.Topics;
using PushTechnology.ClientInterface.Data.JSON;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EpbSharedLib.Tests
{
    // The jobs of EpbSharedLib against the running epbws host and SQL Server stand-in (the fixture).
    // App.config makes this process MachineGuid2 of the seeded client.
    public class EpbSharedLibTests : IClassFixture<EpbwsFixture>
    {
        private readonly EpbwsFixture fx;

        public EpbSharedLibTests(EpbwsFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Builds a proxy for the given machine, using the seeded client unless another one is
        /// passed.
        /// </summary>
        private static DispatcherProxy Proxy(string machineGuid, string clientGuid = EpbwsFixture.ClientGuid) =>
            new DispatcherProxy(new MachineSettings { ClientGuid = clientGuid, MachineGuid = machineGuid });

        /// <summary>
        /// Checks the condition at least once and then every 100 ms. It returns false once more
        /// than the given seconds have passed, so the default of 15 allows about 150 polls.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void AlertPublishedByOneMachineReachesTheConsumerOfAnotherOnce()
        {
            // The consumer's queue is named after the second machine with "_Reciever", spelled as
            // stored.
            var queue = EpbwsFixture.MachineGuid2 + "_Reciever";
            var received = new List<Alert>();
            // using disposes the consumer at the end, even when an assertion fails.
            using (var consumer = SqlConsumer.Create("Client"))
            {
                // Every access to received takes its lock, so the handler and the test's checks
                // never use the list at the same time.
                consumer.RaiseAlert += a => { lock (received) received.Add(a); };
                consumer.Start(new[] { "AlertSub" }, new[] { queue });
                Assert.True(WaitFor(() => consumer.IsConnected));

                // The publisher acts as the first machine, so the alert crosses from one machine
                // to the other. Its queues are created before Publish.
                var publisher = new SqlPublisher(Proxy(EpbwsFixture.MachineGuid1));
                publisher.CreateExchangesAndQueues();
                var sent = new Alert
                {
                    AlertId = EpbwsFixture.ButtonId1, AlertTitle = "Medical Emergency", MessageGuid = Guid.NewGuid().ToString(),
                    AlertDateTime = new DateTime(2026, 12, 15, 10, 30, 0), SenderName = "Ann Lee",
                    SenderMachineGuid = EpbwsFixture.MachineGuid1, SenderId = EpbwsFixture.UserId1, SeverityLevel = "High"
                };
                publisher.Publish(sent);
                Assert.True(publisher.IsConnected);

                Assert.True(WaitFor(() => { lock (received) return received.Count > 0; }));
                Thread.Sleep(2500); // two more polls
                // Assert.Single, after the extra wait, shows the alert was not delivered a second
                // time.
                var alert = Assert.Single(received);
                Assert.Equal(sent.MessageGuid, alert.MessageGuid);
                Assert.Equal(sent.AlertId, alert.AlertId);
                Assert.Equal("Medical Emergency", alert.AlertTitle);
                Assert.Equal(sent.AlertDateTime, alert.AlertDateTime);
                Assert.Equal(EpbwsFixture.MachineGuid1, alert.SenderMachineGuid);
                Assert.Equal("High", alert.SeverityLevel);
                // An empty queue afterwards shows the consumer completed the message it received.
                Assert.Empty(Proxy(EpbwsFixture.MachineGuid2).getMessageByClientSubscription("AlertSub", queue));
            }
        }

        [Fact]
        public void GetUserDataNoCacheGivesTheMachinesUserAndButtons()
        {
            var user = Proxy(EpbwsFixture.MachineGuid1).GetUserDataNoCache();
            Assert.Equal("Ann", user.UserFirstName);
            Assert.Equal("Lee", user.UserLastName);
            Assert.Equal(EpbwsFixture.UserId1.ToString(), user.NodeId);
            Assert.Equal(new[] { "1", "2" }, user.buttons.Select(b => b.ButtonId));
            Assert.Equal("Medical Emergency", user.buttons[0].AlertTitle);
            Assert.Equal("F1", user.buttons[0].HotKeyCode);
            Assert.Equal("1,2", user.ButtonIDs);

            // An unknown machine, an inactive client and an unreachable URL on port 1 all give
            // null rather than an exception.
            Assert.Null(Proxy("aaaaaaaa-0000-0000-0000-00000000ffff").GetUserDataNoCache());
            Assert.Null(Proxy(EpbwsFixture.MachineGuid1, EpbwsFixture.InactiveClientGuid).GetUserDataNoCache());
            Assert.Null(new DispatcherProxy(new MachineSettings { EpbwsUrl = "http://127.0.0.1:1/epbws.svc" }).GetUserDataNoCache());
        }

        /// <summary>
        /// The seeded profile of the second machine, with only the phone number varied.
        /// </summary>
        private static UpdateUserData Profile(string telephone) => new UpdateUserData
        {
            ClientGuid = EpbwsFixture.ClientGuid, MachineGuid = EpbwsFixture.MachineGuid2, UserFirstName = "Bob", UserLastName = "Ray",
            UserDepartment = "Security", UserLocation = "Lobby", UserTelephone = telephone, UserEmail = "bob.ray@client.example"
        };

        [Fact]
        public void SavedProfileIsSeenWhenAskedToRefreshNotFromTheCopy()
        {
            var proxy = Proxy(EpbwsFixture.MachineGuid2);
            // Passing true reads from the server and fills the copy that the later calls without a
            // refresh return.
            Assert.Equal("555-0102", proxy.GetUserData(true).UserTelephone);
            try
            {
                Assert.True(proxy.SetUserInfo(Profile("555-0199")));
                Assert.Equal("555-0102", proxy.GetUserData().UserTelephone);
                // A new proxy asked with false still sees the old phone number, so the copy is not
                // held per proxy object.
                Assert.Equal("555-0102", Proxy(EpbwsFixture.MachineGuid2).GetUserData(false).UserTelephone);
                var fresh = proxy.GetUserData(true);
                Assert.Equal("555-0199", fresh.UserTelephone);
                Assert.Equal("bob.ray@client.example", fresh.UserEmail);
                Assert.Equal("Lobby", fresh.UserLocation);
                // After a refresh, calls without a refresh return the new value too.
                Assert.Equal("555-0199", proxy.GetUserData().UserTelephone);
            }
            finally
            {
                // The seeded phone number is restored so other tests still find "555-0102".
                proxy.SetUserInfo(Profile("555-0102"));
            }
        }

        [Fact]
        public void GetMachineRecieversListsTheReceivingMachine()
        {
            // A proxy built without settings takes its client and machine from App.config.
            var receivers = new DispatcherProxy().getMachineRecievers(EpbwsFixture.ClientGuid, EpbwsFixture.ButtonId1.ToString());
            Assert.Contains(EpbwsFixture.MachineGuid2, receivers);
            Assert.DoesNotContain(EpbwsFixture.MachineGuid1, receivers);
        }

        [Fact]
        public void ReportEventConfirmStoresTheConfirmRow()
        {
            // Stores an Events row first, and the confirmation is expected to attach to the newest
            // one. The admin id 7 only fills the column.
            fx.Sql("INSERT INTO Events (ClientsId, AdminsId, Description) VALUES (@client, @admin, @description)",
                "@client", EpbwsFixture.ClientId, "@admin", 7, "@description", "Alert process triggered by Ann Lee.");
            var eventId = fx.Query("SELECT MAX(EventsId) AS Id FROM Events").Rows[0]["Id"];
            // The keys of GalneRex's receipt confirmation (NotifyIconViewModel.SendConfirmToServer).
            var dictEvent = new Dictionary<string, string>
            {
                { "clientId", EpbwsFixture.ClientGuid }, { "buttontitle", "Medical Emergency" },
                { "machinguid", EpbwsFixture.MachineGuid2 }, { "firstname", "Bob" }, { "lastname", "Ray" },
                { "UserId", EpbwsFixture.UserId2.ToString() }, { "severity", "HIGH" },
                { "GroupName", "Staff" }, { "Location", "Lobby" }, { "Department", "Security" }
            };

            // ToCsv turns the keys into comma-separated key=value text, the form ReportEvent
            // sends.
            Assert.True(Proxy(EpbwsFixture.MachineGuid2).ReportEvent(EventType.Confirm, dictEvent.ToCsv()));

            var rows = fx.Query("SELECT * FROM ConfirmEvents WHERE EventsId = @id", "@id", eventId).Rows;
            Assert.Equal(1, rows.Count);
            // The severity is stored as given, here "HIGH", and UserName joins the first and last
            // names.
            Assert.Equal("Confirm process triggered by Bob Ray.  Button name: Medical Emergency / Severity: HIGH", rows[0]["Description"]);
            Assert.Equal("Bob Ray", rows[0]["UserName"]);
            Assert.Equal("Security", rows[0]["Department"]);
            Assert.Equal("Staff", rows[0]["UserGroup"]);
            Assert.Equal(EpbwsFixture.UserId2.ToString(), rows[0]["AdminsId"].ToString());
        }

        /// <summary>
        /// Collects the JSON text of every new value on the topic, under a lock because the values
        /// arrive apart from the test's checks.
        /// </summary>
        private sealed class Stream : IValueStream<IJSON>
        {
            public readonly List<string> Values = new List<string>();
            public void OnValue(string topicPath, IJSON oldValue, IJSON newValue)
            {
                lock (Values) Values.Add(newValue.ToJSONString());
            }
        }

        [Fact]
        public void ConfirmationReachesAStreamOnTheClientsPushTopic()
        {
            var stream = new Stream();
            // The client's push topic is "galleRa/" followed by the upper-cased client GUID.
            PushTechBussinessEntity.Instance.SubscribePushSessionTopic("galleRa/" + EpbwsFixture.ClientGuid.ToUpper(), stream);
            var messageGuid = Guid.NewGuid().ToString();
            // Any object of the confirmation's shape, as GalneRex hands over its own model.
            var confirmation = new { MessageGuid = messageGuid, clientId = EpbwsFixture.ClientGuid, buttontitle = "Medical Emergency", firstname = "Bob" };

            // With the alert argument null, the sent JSON carries EventType, clientGuid, the
            // confirmation under AlertConfirmation and a null Alert.
            Proxy(EpbwsFixture.MachineGuid2).TriggerPushSessionTopicNoticiation("confirm", null, confirmation);

            // Only the value carrying this test's message GUID counts, so other traffic on the
            // topic is ignored.
            Assert.True(WaitFor(() => { lock (stream.Values) return stream.Values.Any(v => v.Contains(messageGuid)); }, 5));
            var json = JObject.Parse(stream.Values.Single(v => v.Contains(messageGuid)));
            Assert.Equal("confirm", (string)json["EventType"]);
            Assert.Equal(EpbwsFixture.ClientGuid, (string)json["clientGuid"]);
            Assert.Equal("Medical Emergency", (string)json["AlertConfirmation"]["buttontitle"]);
            Assert.Equal("Bob", (string)json["AlertConfirmation"]["firstname"]);
            Assert.Equal(JTokenType.Null, json["Alert"].Type);
        }
    }

    // Jobs and error paths that need no server.
    public class LocalTests
    {
        [Fact]
        public void RegisteredGuidsInProgramDataConfigOverrideTheAppConfig()
        {
            // As MinoFen's registration (ExtendedSettings.WriteToConfigFile) writes it for this program.
            var exe = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.FriendlyName);
            // The override file sits in the common application data folder under talviZa, named
            // after the running executable plus ".config".
            var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talviZa", exe + ".config");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><configuration><appSettings>" +
                "<add key=\"CLIENT_GUID\" value=\"c0000000-0000-0000-0000-00000000000c\" /><add key=\"MACHINE_GUID\" value=\"m0000000-0000-0000-0000-00000000000m\" />" +
                "</appSettings></configuration>");
            try
            {
                var settings = new MachineSettings();
                Assert.Equal("c0000000-0000-0000-0000-00000000000c", settings.ClientGuid);
                Assert.Equal("m0000000-0000-0000-0000-00000000000m", settings.MachineGuid);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
            // Once the file is deleted, the machine GUID comes from App.config again.
            Assert.Equal(EpbwsFixture.MachineGuid2, new MachineSettings().MachineGuid);
        }

        [Fact]
        public void PublisherThatCannotReachTheServerIsNotConnected()
        {
            // Port 1 is unreachable, so Publish throws and the publisher reports that it is not
            // connected.
            var publisher = new SqlPublisher(new DispatcherProxy(new MachineSettings { EpbwsUrl = "http://127.0.0.1:1/epbws.svc" }));
            Assert.ThrowsAny<Exception>(() => publisher.Publish(new Alert()));
            Assert.False(publisher.IsConnected);
        }

        [Fact]
        public void SignalRReceiverThatCannotConnectStaysDisconnected()
        {
            var receiver = new ReceiverSignalR(new MachineSettings { SignalRHubUrl = "http://127.0.0.1:1/alerthub" }, a => { });
            // Wait would rethrow a failure of the task, so the test also shows that a refused
            // connection ends the task without an exception.
            receiver.InitializeSignalRConnection().Wait();
            Assert.False(receiver.IsConnected);
            receiver.DisposeAsync().Wait();
        }

        [Fact]
        public void SendReachesEachSubscriberOfThatIdOnly()
        {
            var got = new List<string>();
            var a = new object();
            var b = new object();
            a.Subscribe(98001, m => got.Add("a:" + m.GetValue<string>("Dispatch")));
            b.Subscribe(98001, m => got.Add("b:" + m.GetValue<string>("Dispatch")));
            b.Subscribe(98002, m => got.Add("other"));

            // Send reaches the handlers of id 98001 in the order they subscribed, and b's handler
            // for 98002 is never called.
            this.Send(98001, new KeyValuePair<string, object>("Dispatch", "alert-1"));

            Assert.Equal(new[] { "a:alert-1", "b:alert-1" }, got);
        }
    }
}
