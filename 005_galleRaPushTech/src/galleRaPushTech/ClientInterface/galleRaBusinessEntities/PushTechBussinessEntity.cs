/*
 * Keeps one shared Diffusion session, reached through the Singleton base's Instance. It publishes
 * event entities as JSON to a per-client topic and attaches value streams to topics. The
 * constructor and reconnectSession open a session only when wininet reports a connection; the
 * other methods reopen it when it is null or close-failed before they use it. _topic is shared
 * state: SubscribePushSessionTopic and SetSessionTopic set it, and CreatePushSessionTopic and
 * TriggerPushSessionTopicNoticiation read it, so a topic must be set before one is created. Each
 * published event is also copied to Google Cloud Pub/Sub in the background, and most failures are
 * caught and discarded without being reported.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using galleRaPushTech.ClientInterface.galleRaModels;
using galleRaPushTech.ClientInterface.Interface;
using Newtonsoft.Json;
using DesignPatterns.Singleton;
using PushTechnology.ClientInterface.Client.Factories;
using PushTechnology.ClientInterface.Client.Session;
using PushTechnology.ClientInterface.Client.Session.Reconnection;
using PushTechnology.ClientInterface.Client.Features;
using PushTechnology.ClientInterface.Client.Features.Topics;
using System.Threading;
using System.Threading.Tasks;
using PushTechnology.ClientInterface.Client.Callbacks;
using PushTechnology.ClientInterface.Data.JSON;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;

namespace galleRaPushTech.ClientInterface.galleRaBusinessEntities
{
    public class PushTechBussinessEntity : Singleton<PushTechBussinessEntity>, IPushSessions
    {

        /// <summary>
        /// The one session all methods share; it stays null when no connection was reported at
        /// construction, and reconnectSession replaces it wholesale.
        /// </summary>
        private PushTechnology.ClientInterface.Client.Session.ISession _pushSessions;
        /// <summary>
        /// InternetGetConnectedState from wininet.dll reports whether the machine has a connection;
        /// the description flags it returns are ignored.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);
        /// <summary>
        /// Topic path used for creating, publishing and subscribing; it is null until
        /// SetSessionTopic or SubscribePushSessionTopic assigns it.
        /// </summary>
        private string _topic;
        /// <summary>
        /// A single strategy instance is reused by every session this class opens, so its Retries
        /// counter carries over until a session reaches CONNECTED_ACTIVE.
        /// </summary>
        private readonly ReconnectionStrategy reconnectionStrategy = new ReconnectionStrategy();

        /// <summary>
        /// Public because the Singleton base's new() constraint needs it, and Instance's Lazy calls
        /// it once. When no connection is reported, _pushSessions stays null and later calls open
        /// it on demand.
        /// </summary>
        public PushTechBussinessEntity()
        {
            try
            {
                if (IsInternetAvailable() && _pushSessions == null)
                {
                    // Sessions wait up to 60000 ms to reconnect, accept a server certificate only
                    // when SslPolicyErrors is None, and send state changes to
                    // OnSessionStateChanged.
                    _pushSessions = Diffusion.Sessions
                                    .ReconnectionTimeout(60000)
                                    .Principal("<principal>")
                                    .Password("<password>")
                                    .CertificateValidation((cert, chain, errors) => errors == SslPolicyErrors.None
                                        ? PushTechnology.ClientInterface.Client.Session.CertificateValidationResult.ACCEPT
                                        : PushTechnology.ClientInterface.Client.Session.CertificateValidationResult.REJECT)
                                    .ReconnectionStrategy(reconnectionStrategy)
                                    .SessionStateChangedHandler(OnSessionStateChanged)
                                    .Open("wss://diffusion.example:443");
                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Resets the backoff counter once a session is active again, so the next outage starts
        /// again at a 100 ms wait.
        /// </summary>
        private void OnSessionStateChanged(object sender, SessionListenerEventArgs e)
        {

            if (e.NewState == SessionState.CONNECTED_ACTIVE)
            {
                reconnectionStrategy.Retries = 0;
            }

            // Leaving RECOVERING_RECONNECT without recovering opens a brand new session and
            // overwrites the field; a recovered session is kept.
            if (e.OldState == SessionState.RECOVERING_RECONNECT && e.NewState != SessionState.CONNECTED_ACTIVE)
            {
                // session not recovered - open a new one
                reconnectSession();
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the native call fails, for example when
        /// wininet.dll cannot be loaded.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                int Desc;
                return InternetGetConnectedState(out Desc, 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pings a public host with a 3000 ms timeout and returns true only on a Success reply; any
        /// other status or any exception yields false.
        /// </summary>
        public bool IsConnectedToInternet()
        {
            string hostURL = @"www.google.com";
            bool result = false;
            Ping ping = new System.Net.NetworkInformation.Ping();

            try
            {
                PingReply reply = ping.Send(hostURL, 3000);
                if (reply.Status == IPStatus.Success)
                    return true;

            }
            catch (Exception)
            {
                //do nothing
            }
            finally
            {
                ping.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Opens a fresh session with the same settings as the constructor. The field is assigned
        /// only after Open returns, so if no connection is reported or Open throws, the existing
        /// session is left in place.
        /// </summary>
        private void reconnectSession()
        {
            try
            {
                if (IsInternetAvailable())
                {
                    _pushSessions = Diffusion.Sessions
                                        .ReconnectionTimeout(60000)
                                        .Principal("<principal>")
                                        .Password("<password>")
                                        .CertificateValidation((cert, chain, errors) => errors == SslPolicyErrors.None
                                            ? PushTechnology.ClientInterface.Client.Session.CertificateValidationResult.ACCEPT
                                            : PushTechnology.ClientInterface.Client.Session.CertificateValidationResult.REJECT)
                                        .ReconnectionStrategy(reconnectionStrategy)
                                        .SessionStateChangedHandler(OnSessionStateChanged)
                                        .Open("wss://diffusion.example:443");
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Opens a session first if none exists, then sets the given properties on that session's
        /// own id. The async call is started but not awaited, so its outcome is not seen here.
        /// </summary>
        public void setSessionProperties(Dictionary<string, string> sessionProperties)
        {
            try
            {
                if (_pushSessions == null)
                {
                    reconnectSession();
                }

                _pushSessions.ClientControl.SetSessionPropertiesAsync(_pushSessions.SessionId, sessionProperties);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a JSON topic at _topic and blocks with Wait until the add completes; on any failure
        /// the session, if one exists, is closed.
        /// </summary>
        public void CreatePushSessionTopic()
        {
            try
            {
                _pushSessions.TopicControl.AddTopicAsync(_topic, PushTechnology.ClientInterface.Client.Topics.TopicType.JSON).Wait();
            }
            catch (Exception)
            {
                if (_pushSessions != null)
                    _pushSessions.Close(); //Ensures Error Diffusion.ClientInterface.Client.Exceptions.IllegalStateException
            }
        }

        /// <summary>
        /// Reopens the session when it is null or close-failed, then publishes the event as JSON to
        /// _topic. A session the client closed is closed again and the event is dropped. SetAsync
        /// is not awaited and the Pub/Sub copy runs as a discarded task, so this method returns
        /// before either one finishes.
        /// </summary>
        public void TriggerPushSessionTopicNoticiation(galleRaEventEntity galleRaEventEntity)
        {
            try
            {

                if (_pushSessions == null)
                {
                    reconnectSession();
                }

                if (_pushSessions != null && _pushSessions.State == SessionState.CLOSE_FAILED)
                {
                    reconnectSession();
                }

                if (_pushSessions == null)
                    return;

                if (_pushSessions.State == SessionState.CLOSED_BY_CLIENT)
                {
                    if (_pushSessions != null)
                        _pushSessions.Close(); //Ensures Error Diffusion.ClientInterface.Client.Exceptions.IllegalStateException
                    return;
                }

                // Without a subscribed topic, the topic falls back to galleRa/ plus the upper-cased
                // client guid; a null guid throws here and the event is dropped.
                if (_topic == null)
                {
                    SetSessionTopic(galleRaEventEntity.clientGuid.ToUpper());
                }

                string alertJson = JsonConvert.SerializeObject(galleRaEventEntity);
                IJSON jsonAlertMessage = PushTechnology.ClientInterface.Client.Factories.Diffusion.DataTypes.JSON.FromJSONString(alertJson);
                _pushSessions.TopicUpdate.SetAsync(_topic, jsonAlertMessage);
                
                // Push to Google Pub/Sub
                _ = PublishToGooglePubSubAsync(galleRaEventEntity);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Copies the event to a cloud topic named gallera- plus the raw client guid (not
        /// upper-cased); it silently does nothing when no key file is found.
        /// </summary>
        private async Task PublishToGooglePubSubAsync(galleRaEventEntity galleRaEventEntity)
        {
            try
            {
                // Look for credentials file in a few common locations
                string keyPath = null;
                // The paths are checked in order and the first file that exists is used.
                string[] possiblePaths = {
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gallera-push-key.json"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\Build\gallera-push-key.json"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"talviZa\gallera-push-key.json"),
                    @"C:\ProgramData\talviZa\gallera-push-key.json"
                };

                foreach (var path in possiblePaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        keyPath = path;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(keyPath)) return;

                // Set env var for the client library
                Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", keyPath);

                string projectId = "<project-id>";
                // Each client guid gets its own topic; for example, guid abc gives gallera-abc in
                // the configured project.
                string topicId = "gallera-" + galleRaEventEntity.clientGuid;

                TopicName topicName = TopicName.FromProjectTopic(projectId, topicId);
                // A new publisher is created for every event and shut down once it has published.
                PublisherClient publisher = await PublisherClient.CreateAsync(topicName);

                string message = JsonConvert.SerializeObject(galleRaEventEntity);
                ByteString messageBytes = ByteString.CopyFromUtf8(message);

                // The eventType attribute is the lower-cased EventType, or alert when EventType is
                // null; clientGuid is copied unchanged.
                PubsubMessage pubsubMessage = new PubsubMessage()
                {
                    Data = messageBytes,
                    Attributes =
                    {
                        { "eventType", galleRaEventEntity.EventType?.ToLower() ?? "alert" },
                        { "clientGuid", galleRaEventEntity.clientGuid }
                    }
                };

                try
                {
                    await publisher.PublishAsync(pubsubMessage);
                }
                finally
                {
                    // Shutdown runs even when publishing throws, giving pending messages up to 15
                    // seconds to flush before the publisher is released.
                    await publisher.ShutdownAsync(TimeSpan.FromSeconds(15));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Points the shared _topic at the given path, creates that topic, attaches the consumer's
        /// stream and blocks until the subscription completes. It uses the same reopen and
        /// closed-by-client checks as the publish path, and it also changes the topic that later
        /// publishes go to.
        /// </summary>
        public void SubscribePushSessionTopic<T>(string topic, IValueStream<T> consumer)
        {
            try
            {
                if (_pushSessions == null)
                {
                    reconnectSession();
                }

                if (_pushSessions != null && _pushSessions.State == SessionState.CLOSE_FAILED)
                {
                    reconnectSession();
                }

                if (_pushSessions == null)
                    return;

                if (_pushSessions.State == SessionState.CLOSED_BY_CLIENT)
                {
                    if (_pushSessions != null)
                        _pushSessions.Close(); //Ensures Error Diffusion.ClientInterface.Client.Exceptions.IllegalStateException 
                    return;
                }

                ITopics _topics = _pushSessions.Topics;
                _topic = topic;
                CreatePushSessionTopic();
                _topics.AddStream<T>(_topic, consumer);
                _topics.SubscribeAsync(_topic).Wait();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the session and reports through isclientclosed whether it ended in
        /// CLOSED_BY_CLIENT. The flag starts false, so it stays false when anything throws.
        /// </summary>
        public void ClosePushSessionTopic(out bool isclientclosed)
        {
            isclientclosed = false;
            try
            {

                if (_pushSessions != null)
                    _pushSessions.Close();

                if (_pushSessions.State == SessionState.CLOSED_BY_CLIENT)
                {
                    isclientclosed = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the topic from galleRa/ and the upper-cased guid, so ab12 gives galleRa/AB12; a
        /// null guid throws and leaves _topic unchanged.
        /// </summary>
        public void SetSessionTopic(string ClientGuid)
        {
            try
            {
                _topic = "galleRa/" + ClientGuid.ToUpper();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Backoff policy the session calls before each reconnection attempt. Retries counts
        /// attempts, and OnSessionStateChanged resets it to 0 when a session becomes active.
        /// </summary>
        public class ReconnectionStrategy : IReconnectionStrategy
        {
            public int Retries { get; set; }
            /// <summary>
            /// Upper bound, in milliseconds, on the wait before any attempt.
            /// </summary>
            long maximumAttemptInterval = 60000;
            public ReconnectionStrategy()
            {
                this.Retries = 0;
            }

            [DllImport("wininet.dll")]
            private static extern bool InternetGetConnectedState(out int description, int reservedValue);

            public static bool IsInternetAvailable()
            {
                try
                {
                    int Desc;
                    return InternetGetConnectedState(out Desc, 0);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Called by the session once per attempt. Retries is incremented before the wait, so
            /// the count rises even for attempts that are later aborted.
            /// </summary>
            public async Task PerformReconnection(IReconnectionAttempt reconnection)
            {
                // exponential backoff, starting at 0.1s
                double backoff = 2;
                // Waits 100 ms × 2^Retries capped at 60000 ms, e.g. retries 0,1,2 wait 100, 200,
                // 400 ms; from 10 retries on it stays at 60 s, awaited without blocking the
                // calling thread.
                await Task.Delay((int)Math.Min(Math.Pow(backoff, this.Retries++) * 100, maximumAttemptInterval));
                if (!IsInternetAvailable())
                {
                    // abort this reconnection attempt
                    reconnection.Abort();
                    return;
                }
                // start another reconnection attempt
                reconnection.Start();
            }

        }
    }
}
