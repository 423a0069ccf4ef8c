/*
 * Tests PushTechBussinessEntity's JSON topic notifications, session properties, closing,
 * reconnection back-off and singleton. Stream records each JSON value delivered to a subscription,
 * and Attempt records what the reconnection strategy does with an attempt. Private fields and the
 * session's ChangeState method are reached by reflection to inspect or force internal state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using galleRaPushTech.ClientInterface.galleRaBusinessEntities;
using galleRaPushTech.ClientInterface.galleRaModels;
using Newtonsoft.Json;
using PushTechnology.ClientInterface.Client.Features.Topics;
using PushTechnology.ClientInterface.Client.Session;
using PushTechnology.ClientInterface.Client.Session.Reconnection;
using PushTechnology.ClientInterface.Data.JSON;
using Xunit;

namespace PushTech.Tests
{
    // Each test opens its own sessions (new PushTechBussinessEntity) on the in-process Diffusion
    // stand-in and uses its own client guid, so tests don't see each other's topics.
    public class PushTechTests
    {
        private class Stream : IValueStream<IJSON>
        {
            public readonly List<string> Received = new List<string>();
            /// <summary>
            /// Keeps the new value as JSON text so it can be compared with Json.NET's serialization
            /// of the event.
            /// </summary>
            public void OnValue(string topicPath, IJSON oldValue, IJSON newValue) => Received.Add(newValue.ToJSONString());
        }

        private class Attempt : IReconnectionAttempt
        {
            public readonly List<string> Calls = new List<string>();
            public void Start() => Calls.Add("Start");
            public void Abort() => Calls.Add("Abort");
        }

        /// <summary>
        /// Reads a private instance field by name. An unknown name makes GetField return null, so
        /// the call then throws NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private static galleRaEventEntity AlertEvent(string clientGuid) => new galleRaEventEntity
        {
            EventType = "alert",
            clientGuid = clientGuid,
            Alert = new Alert { AlertId = 7, AlertTitle = "Panic", SenderName = "Front desk" }
        };

        private static (string guid, Stream stream) SubscribeClientTopic()
        {
            string guid = Guid.NewGuid().ToString();
            var stream = new Stream();
            // Subscribes through a separate entity, on the upper-cased guid under the galleRa/
            // prefix. Events carry the guid as Guid.ToString gives it, in lower case, so a
            // delivery shows that the sender upper-cases the guid when it builds the topic.
            new PushTechBussinessEntity().SubscribePushSessionTopic("galleRa/" + guid.ToUpper(), stream);
            return (guid, stream);
        }

        [Fact]
        public void AlertEventReachesStreamOnUpperCasedClientTopic()
        {
            var (guid, stream) = SubscribeClientTopic();
            var alert = AlertEvent(guid);

            new PushTechBussinessEntity().TriggerPushSessionTopicNoticiation(alert);

            // Exactly one value arrives, and it equals the whole event serialized by Json.NET.
            Assert.Equal(new[] { JsonConvert.SerializeObject(alert) }, stream.Received);
        }

        [Fact]
        public void PropertiesAreKeptAndClosedSessionSendsNothing()
        {
            var (guid, stream) = SubscribeClientTopic();
            var push = new PushTechBussinessEntity();

            push.setSessionProperties(new Dictionary<string, string> { { "clientGuid", guid } });
            // The value set through setSessionProperties is read straight from the underlying
            // ISession.
            Assert.Equal(guid, ((ISession)Field(push, "_pushSessions")).Properties["clientGuid"]);

            push.ClosePushSessionTopic(out bool closed);
            // After the close, a notification must put nothing on the stream, and the out flag
            // reports that the close happened.
            push.TriggerPushSessionTopicNoticiation(AlertEvent(guid));

            Assert.True(closed);
            Assert.Empty(stream.Received);
        }

        [Fact]
        public async Task ReconnectionBacksOffAndConnectedActiveResetsRetries()
        {
            var push = new PushTechBussinessEntity();
            var strategy = (PushTechBussinessEntity.ReconnectionStrategy)Field(push, "reconnectionStrategy");
            var watch = new Stopwatch();
            // Each call should wait twice as long as the one before: 100, 200, then 400 ms. The
            // range allows 5 ms early and half the wait late.
            foreach (int wait in new[] { 100, 200, 400 })
            {
                var attempt = new Attempt();
                watch.Restart();
                await strategy.PerformReconnection(attempt);
                Assert.InRange(watch.ElapsedMilliseconds, wait - 5, wait + wait / 2);
                // Online, the attempt is started; offline, it is aborted.
                Assert.Equal(new[] { PushTechBussinessEntity.IsInternetAvailable() ? "Start" : "Abort" }, attempt.Calls);
            }
            // One retry is counted per PerformReconnection call.
            Assert.Equal(3, strategy.Retries);

            // As when the machine was offline at start: the next notification opens a session,
            // whose CONNECTED_ACTIVE state resets the retries.
            push.GetType().GetField("_pushSessions", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(push, null);
            // Retries is read right after this call, so the new session must reach its connected
            // state before TriggerPushSessionTopicNoticiation returns.
            push.TriggerPushSessionTopicNoticiation(AlertEvent(Guid.NewGuid().ToString()));

            Assert.Equal(0, strategy.Retries);
        }

        [Fact]
        public void SessionThatRecoversFromReconnectingIsKept()
        {
            var push = new PushTechBussinessEntity();
            object session = Field(push, "_pushSessions");
            var changeState = session.GetType().GetMethod("ChangeState", BindingFlags.NonPublic | BindingFlags.Instance);

            // Invoking the private state change moves the session through a reconnect and back to
            // active without a real network drop.
            changeState.Invoke(session, new object[] { SessionState.RECOVERING_RECONNECT });
            changeState.Invoke(session, new object[] { SessionState.CONNECTED_ACTIVE });

            // After the recovery, the entity still holds the same session object instead of a new
            // one.
            Assert.Same(session, Field(push, "_pushSessions"));
        }

        [Fact]
        public void SingletonKeepsOneInstanceUntilSet()
        {
            var first = PushTechBussinessEntity.Instance;
            Assert.Same(first, PushTechBussinessEntity.Instance);

            var replacement = new PushTechBussinessEntity();
            // The setter replaces the shared instance, so later reads of Instance return the
            // replacement.
            PushTechBussinessEntity.Instance = replacement;

            Assert.Same(replacement, PushTechBussinessEntity.Instance);
        }
    }
}
