using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Entities;
using EpbSharedLib.SharedClasses;

namespace EpbSharedLib.MQ
{
    public delegate void RaiseAlertHandler(Alert alert);

    public interface IMQPublisher
    {
        /// <summary>Makes sure the alert topic and this machine's subscription exist.</summary>
        void CreateExchangesAndQueues();
        bool IsConnected { get; }
        /// <summary>Puts the alert on this client's topic; every machine of the client gets a copy.</summary>
        void Publish(Alert alert);
    }

    public interface IMQConsumer : IDisposable
    {
        event RaiseAlertHandler RaiseAlert;
        /// <summary>Subscribes this client's queues to the topics and starts polling them.</summary>
        void Start(string[] topics, string[] queues);
        bool IsConnected { get; }
    }

    /// <summary>
    /// The names of the SQL message queue: the alert topic and the suffix of a machine's queue,
    /// "&lt;MachineGuid&gt;_Reciever", which is its subscription on the server.
    /// </summary>
    public class MqConfig
    {
        public const string AlertTopic = "AlertSub";
        public const string ReceiverSuffix = "_Reciever";
        public const string AlertMessageType = "Alert";

        internal static readonly XmlSerializer AlertXml = new XmlSerializer(typeof(Alert));

        internal static string ToXml(Alert alert)
        {
            var writer = new StringWriter();
            AlertXml.Serialize(writer, alert);
            return writer.ToString();
        }

        internal static Alert FromXml(string xml) => (Alert)AlertXml.Deserialize(new StringReader(xml));
    }

    /// <summary>
    /// Publishes alerts on epbws's SQL message queue for the client and machine of its proxy's
    /// settings; the message text is the alert's XML.
    /// </summary>
    public class SqlPublisher : IMQPublisher
    {
        private readonly IDispatcherProxy proxy;
        private readonly ISettings settings;

        public SqlPublisher(IDispatcherProxy proxy)
        {
            this.proxy = proxy;
            settings = proxy.GetSettings();
        }

        /// <summary>True while the last call to the server went through.</summary>
        public bool IsConnected { get; private set; } = true;

        public void CreateExchangesAndQueues()
        {
            Guarded(() =>
            {
                if (!proxy.IsTopicExists(MqConfig.AlertTopic)) proxy.CreateTopic(MqConfig.AlertTopic);
                var queue = settings.MachineGuid + MqConfig.ReceiverSuffix;
                if (!proxy.SubscriptionExists(settings.ClientGuid, queue))
                    proxy.CreateSubscriptionSQLMessaging(settings.ClientGuid, queue);
            });
        }

        public void Publish(Alert alert)
        {
            Guarded(() => proxy.SetMessageDetails(new SQLMessageDetails
            {
                ClientKey = settings.ClientGuid,
                MachineKey = settings.MachineGuid,
                Active = 1,
                MessageText = MqConfig.ToXml(alert),
                MessageType = MqConfig.AlertMessageType,
                Label = MqConfig.AlertTopic
            }));
        }

        private void Guarded(Action call)
        {
            try
            {
                call();
                IsConnected = true;
            }
            catch
            {
                IsConnected = false;
                throw;
            }
        }
    }

    /// <summary>
    /// Polls this client's subscriptions on epbws's SQL message queue on a timer. Each alert
    /// message raises RaiseAlert once and is then completed on the server.
    /// </summary>
    public class SqlConsumer : IMQConsumer
    {
        private const int PollMilliseconds = 1000;
        private readonly IDispatcherProxy proxy;
        private readonly ISettings settings;
        private readonly object pollLock = new object();
        private Timer timer;
        private bool subscribed;
        private string[] topics = new string[0];
        private string[] queues = new string[0];

        private SqlConsumer(string name, IDispatcherProxy proxy)
        {
            Name = name;
            this.proxy = proxy;
            settings = proxy.GetSettings();
        }

        /// <summary>A consumer for this machine's settings, named for the log.</summary>
        public static SqlConsumer Create(string name) => new SqlConsumer(name, new DispatcherProxy());

        public string Name { get; }

        public event RaiseAlertHandler RaiseAlert;

        /// <summary>True while the last poll of the server went through.</summary>
        public bool IsConnected { get; private set; }

        public void Start(string[] topics, string[] queues)
        {
            this.topics = topics;
            this.queues = queues;
            subscribed = false;
            timer?.Dispose();
            timer = new Timer(_ => Poll(), null, 0, PollMilliseconds);
        }

        /// <summary>
        /// Makes sure the topics and this client's queues exist (once; again after a failure, as
        /// the server may not be up yet), then takes each queue's waiting messages.
        /// </summary>
        private void Poll()
        {
            // A poll still running when the next tick comes makes that tick skip.
            if (!Monitor.TryEnter(pollLock)) return;
            try
            {
                if (!subscribed)
                {
                    foreach (var topic in topics)
                        if (!proxy.IsTopicExists(topic)) proxy.CreateTopic(topic);
                    foreach (var queue in queues)
                        if (!proxy.SubscriptionExists(settings.ClientGuid, queue))
                            proxy.CreateSubscriptionSQLMessaging(settings.ClientGuid, queue);
                    subscribed = true;
                }

                foreach (var topic in topics)
                    foreach (var queue in queues)
                    {
                        var messages = proxy.getMessageByClientSubscription(topic, queue);
                        IsConnected = true;
                        foreach (var message in messages)
                        {
                            Deliver(message);
                            proxy.CompleteMessage(topic, queue, message.ID.ToString());
                        }
                    }
            }
            catch (Exception exc)
            {
                IsConnected = false;
                ELogger.Log(exc, $"SqlConsumer {Name}: poll failed.");
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
        }

        /// <summary>A message that is no alert is logged and completed all the same.</summary>
        private void Deliver(SubscriptionMessages message)
        {
            Alert alert;
            try
            {
                alert = MqConfig.FromXml(message.MessageText);
            }
            catch (Exception exc)
            {
                ELogger.Log(exc, $"SqlConsumer {Name}: message {message.ID} is not an alert.");
                return;
            }

            try
            {
                RaiseAlert?.Invoke(alert);
            }
            catch (Exception exc)
            {
                ELogger.Log(exc, $"SqlConsumer {Name}: alert {alert.MessageGuid} handler failed.");
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
            IsConnected = false;
        }
    }
}
