using System;
using System.Collections.Generic;
using System.Linq;

namespace EventAggregator
{
    /// <summary>Named event ids outside EpbSharedLib's EventTypes and EventMessages.</summary>
    public enum EventEnum
    {
        UpdateCompleted = 10010
    }

    /// <summary>What a subscriber receives: the values sent under their keys.</summary>
    public class EventMessage
    {
        private readonly Dictionary<string, object> values;

        public EventMessage(IEnumerable<KeyValuePair<string, object>> values)
        {
            this.values = values.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>Throws KeyNotFoundException for a key that was not sent, InvalidCastException for another type.</summary>
        public T GetValue<T>(string key)
        {
            return (T)values[key];
        }
    }

    /// <summary>
    /// A process-wide publish/subscribe by int id: Send calls, on the sending thread, every handler
    /// subscribed to that id, in the order they subscribed.
    /// </summary>
    public static class EventAggregatorExtensions
    {
        private static readonly Dictionary<int, List<Action<EventMessage>>> Handlers =
            new Dictionary<int, List<Action<EventMessage>>>();

        public static void Subscribe(this object subscriber, int id, Action<EventMessage> handler)
        {
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(id, out var list)) Handlers[id] = list = new List<Action<EventMessage>>();
                list.Add(handler);
            }
        }

        /// <summary>Removes a handler that Subscribe added for that id.</summary>
        public static void Unsubscribe(this object subscriber, int id, Action<EventMessage> handler)
        {
            lock (Handlers)
            {
                if (Handlers.TryGetValue(id, out var list)) list.Remove(handler);
            }
        }

        public static void Subscribe(this object subscriber, EventEnum id, Action<EventMessage> handler)
        {
            subscriber.Subscribe((int)id, handler);
        }

        public static void Send(this object sender, int id, params KeyValuePair<string, object>[] values)
        {
            Action<EventMessage>[] targets;
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(id, out var list)) return;
                targets = list.ToArray();
            }

            var message = new EventMessage(values);
            foreach (var handler in targets) handler(message);
        }

        public static void Send(this object sender, EventEnum id, params KeyValuePair<string, object>[] values)
        {
            sender.Send((int)id, values);
        }
    }
}

namespace galleRa.CommonCore.Shared.Messaging
{
    /// <summary>Made from the identity of a messaging client and whether it has been asked to stop; nothing reads them back.</summary>
    public class MessageSettings
    {
        public MessageSettings(string clientGuid, string machineGuid, bool stopRequested)
        {
        }
    }
}
