// Stand-in for the Diffusion .NET client (PushTechnology.ClientInterface.*), which is not served
// here, and for its server, which can't be had. It holds only the members galleRaPushTech calls.
// Every session opened through Diffusion.Sessions joins one topic tree kept in this process:
// AddTopicAsync adds a topic, TopicUpdate.SetAsync sets its value and hands it to every value
// stream added for that path on an open session that subscribed to it, SetSessionPropertiesAsync
// keeps the properties on the session, Close ends the session. There is no network, so a session
// never drops: the reconnection settings, principal, password and certificate check are taken
// and not used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using PushTechnology.ClientInterface.Client.Callbacks;
using PushTechnology.ClientInterface.Client.Features;
using PushTechnology.ClientInterface.Client.Features.Topics;
using PushTechnology.ClientInterface.Client.Session;
using PushTechnology.ClientInterface.Client.Session.Reconnection;
using PushTechnology.ClientInterface.Client.Topics;
using PushTechnology.ClientInterface.Data.JSON;

namespace PushTechnology.ClientInterface.Client.Factories
{
    public static class Diffusion
    {
        public static ISessionFactory Sessions => new SessionFactory();
        public static IDataTypes DataTypes { get; } = new DataTypes();
    }

    public interface ISessionFactory
    {
        ISessionFactory ReconnectionTimeout(int milliseconds);
        ISessionFactory Principal(string principal);
        ISessionFactory Password(string password);
        ISessionFactory CertificateValidation(CertificateValidationCallback callback);
        ISessionFactory ReconnectionStrategy(IReconnectionStrategy strategy);
        ISessionFactory SessionStateChangedHandler(EventHandler<SessionListenerEventArgs> handler);
        ISession Open(string url);
    }

    public interface IDataTypes
    {
        IJSONDataType JSON { get; }
    }

    public interface IJSONDataType
    {
        IJSON FromJSONString(string json);
    }

    internal sealed class SessionFactory : ISessionFactory
    {
        private EventHandler<SessionListenerEventArgs> handler;

        public ISessionFactory ReconnectionTimeout(int milliseconds) => this;
        public ISessionFactory Principal(string principal) => this;
        public ISessionFactory Password(string password) => this;
        public ISessionFactory CertificateValidation(CertificateValidationCallback callback) => this;
        public ISessionFactory ReconnectionStrategy(IReconnectionStrategy strategy) => this;

        public ISessionFactory SessionStateChangedHandler(EventHandler<SessionListenerEventArgs> handler)
        {
            this.handler = handler;
            return this;
        }

        /// <summary>
        /// The url is not used and no connection is made, so any string opens a session at once;
        /// the Diffusion client connects to the server at the url and fails when it cannot reach
        /// it.
        /// </summary>
        public ISession Open(string url)
        {
            var session = new Session(handler);
            TopicTree.Join(session);
            session.ChangeState(SessionState.CONNECTED_ACTIVE);
            return session;
        }
    }

    internal sealed class DataTypes : IDataTypes, IJSONDataType
    {
        public IJSONDataType JSON => this;
        public IJSON FromJSONString(string json) => new JSON(json);
    }

    internal sealed class JSON : IJSON
    {
        private readonly string text;
        public JSON(string text) { this.text = text; }
        public string ToJSONString() => text;
    }

    /// <summary>The topic tree and the open sessions, shared by every session of the process.</summary>
    internal static class TopicTree
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        public static void Join(Session session) { lock (gate) sessions[session.SessionId] = session; }
        public static void Leave(Session session) { lock (gate) sessions.Remove(session.SessionId); }

        public static void Add(string path)
        {
            lock (gate)
                if (!values.ContainsKey(path))
                    values[path] = null;
        }

        public static void SetProperties(string sessionId, IDictionary<string, string> properties)
        {
            Session session;
            lock (gate)
                if (!sessions.TryGetValue(sessionId, out session))
                    throw new InvalidOperationException("No session " + sessionId);
            session.Keep(properties);
        }

        public static void Set(string path, object value)
        {
            object old;
            List<Session> subscribers;
            lock (gate)
            {
                if (!values.TryGetValue(path, out old))
                    throw new InvalidOperationException("No topic " + path);
                values[path] = value;
                subscribers = sessions.Values.ToList();
            }
            // Values reach subscribers synchronously, on the thread that called SetAsync and
            // before its task completes; the Diffusion client delivers them later, on its own
            // event thread, after the update has gone through the server.
            foreach (var session in subscribers)
                session.Deliver(path, old, value);
        }
    }

    internal sealed class Session : ISession, IClientControl, ITopicControl, ITopics, ITopicUpdate
    {
        private readonly EventHandler<SessionListenerEventArgs> handler;
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        private readonly HashSet<string> subscriptions = new HashSet<string>();
        private readonly List<KeyValuePair<string, Action<string, object, object>>> streams =
            new List<KeyValuePair<string, Action<string, object, object>>>();

        public Session(EventHandler<SessionListenerEventArgs> handler) { this.handler = handler; }

        public SessionState State { get; private set; } = SessionState.CONNECTING;
        public string SessionId { get; } = Guid.NewGuid().ToString();
        public IReadOnlyDictionary<string, string> Properties { get { lock (properties) return new Dictionary<string, string>(properties); } }
        public IClientControl ClientControl => this;
        public ITopicControl TopicControl => this;
        public ITopics Topics => this;
        public ITopicUpdate TopicUpdate => this;

        internal void ChangeState(SessionState state)
        {
            var old = State;
            State = state;
            handler?.Invoke(this, new SessionListenerEventArgs(old, state));
        }

        public void Close()
        {
            if (State == SessionState.CLOSED_BY_CLIENT)
                return;
            TopicTree.Leave(this);
            ChangeState(SessionState.CLOSED_BY_CLIENT);
        }

        private void EnsureOpen()
        {
            if (State != SessionState.CONNECTED_ACTIVE)
                throw new InvalidOperationException("Session is " + State);
        }

        private Task Run(Action action)
        {
            try
            {
                EnsureOpen();
                action();
                return Task.FromResult(0);
            }
            catch (Exception e)
            {
                var failed = new TaskCompletionSource<int>();
                failed.SetException(e);
                return failed.Task;
            }
        }

        internal void Keep(IDictionary<string, string> update)
        {
            lock (properties)
                foreach (var pair in update)
                    properties[pair.Key] = pair.Value;
        }

        internal void Deliver(string path, object oldValue, object newValue)
        {
            List<Action<string, object, object>> targets;
            lock (streams)
            {
                if (State != SessionState.CONNECTED_ACTIVE || !subscriptions.Contains(path))
                    return;
                targets = streams.Where(s => s.Key == path).Select(s => s.Value).ToList();
            }
            foreach (var onValue in targets)
                onValue(path, oldValue, newValue);
        }

        public Task SetSessionPropertiesAsync(string sessionId, IDictionary<string, string> properties) =>
            Run(() => TopicTree.SetProperties(sessionId, properties));

        public Task AddTopicAsync(string path, TopicType type) => Run(() => TopicTree.Add(path));

        public void AddStream<T>(string path, IValueStream<T> stream)
        {
            EnsureOpen();
            lock (streams)
                streams.Add(new KeyValuePair<string, Action<string, object, object>>(path, (p, o, n) =>
                {
                    if (n is T value)
                        stream.OnValue(p, o is T old ? old : default(T), value);
                }));
        }

        /// <summary>
        /// The argument is kept as a literal path that Deliver matches exactly, and the topic's
        /// current value is not sent; in Diffusion it is a topic selector that may match many
        /// topics, and a new subscription first receives each matched topic's current value.
        /// </summary>
        public Task SubscribeAsync(string path) => Run(() => { lock (streams) subscriptions.Add(path); });

        public Task SetAsync<T>(string path, T value) => Run(() => TopicTree.Set(path, value));
    }
}

namespace PushTechnology.ClientInterface.Client.Callbacks
{
    public delegate CertificateValidationResult CertificateValidationCallback(
        X509Certificate certificate, X509Chain chain, SslPolicyErrors errors);
}

namespace PushTechnology.ClientInterface.Client.Session
{
    public enum SessionState
    {
        CONNECTING,
        CONNECTED_ACTIVE,
        RECOVERING_RECONNECT,
        CLOSED_BY_CLIENT,
        CLOSE_FAILED
    }

    public enum CertificateValidationResult
    {
        ACCEPT,
        REJECT
    }

    public class SessionListenerEventArgs : EventArgs
    {
        public SessionListenerEventArgs(SessionState oldState, SessionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public SessionState OldState { get; }
        public SessionState NewState { get; }
    }

    public interface ISession
    {
        SessionState State { get; }
        string SessionId { get; }
        /// <summary>The properties set on this session (what the server keeps for it).</summary>
        IReadOnlyDictionary<string, string> Properties { get; }
        IClientControl ClientControl { get; }
        ITopicControl TopicControl { get; }
        ITopics Topics { get; }
        ITopicUpdate TopicUpdate { get; }
        void Close();
    }
}

namespace PushTechnology.ClientInterface.Client.Session.Reconnection
{
    public interface IReconnectionAttempt
    {
        void Start();
        void Abort();
    }

    public interface IReconnectionStrategy
    {
        Task PerformReconnection(IReconnectionAttempt reconnection);
    }
}

namespace PushTechnology.ClientInterface.Client.Features
{
    public interface IClientControl
    {
        Task SetSessionPropertiesAsync(string sessionId, IDictionary<string, string> properties);
    }

    public interface ITopicControl
    {
        Task AddTopicAsync(string path, TopicType type);
    }

    public interface ITopics
    {
        void AddStream<T>(string path, IValueStream<T> stream);
        Task SubscribeAsync(string path);
    }

    public interface ITopicUpdate
    {
        Task SetAsync<T>(string path, T value);
    }
}

namespace PushTechnology.ClientInterface.Client.Features.Topics
{
    /// <summary>Receives the values set on a subscribed topic.</summary>
    public interface IValueStream<T>
    {
        void OnValue(string topicPath, T oldValue, T newValue);
    }
}

namespace PushTechnology.ClientInterface.Client.Topics
{
    public enum TopicType
    {
        JSON
    }
}

namespace PushTechnology.ClientInterface.Data.JSON
{
    public interface IJSON
    {
        string ToJSONString();
    }
}
