using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.Enums;
using galleRaPushTech.ClientInterface.galleRaBusinessEntities;
using galleRaPushTech.ClientInterface.galleRaModels;
using Newtonsoft.Json;

namespace EpbSharedLib.DispatcherSrvc
{
    // The data contracts of epbws as they travel: ClientService's plain types, named and ordered
    // (alphabetically) as WCF writes them in its namespace.

    [DataContract(Namespace = Epbws.DataNamespace)]
    public class NodeData
    {
        [DataMember] public List<UserData> nodeuserdata { get; set; }
    }

    /// <summary>One machine's registered user with the buttons it may press.</summary>
    [DataContract(Namespace = Epbws.DataNamespace)]
    public class UserData
    {
        [DataMember] public string NodeId { get; set; }
        [DataMember] public string UserFirstName { get; set; }
        [DataMember] public string UserLastName { get; set; }
        [DataMember] public string UserDepartment { get; set; }
        [DataMember] public string UserLocation { get; set; }
        [DataMember] public string UserTelephone { get; set; }
        [DataMember] public string UserEmail { get; set; }
        [DataMember] public string GroupName { get; set; }
        /// <summary>The ids of the buttons, comma separated.</summary>
        [DataMember] public string ButtonIDs { get; set; }
        [DataMember] public ButtonData[] buttons { get; set; }
    }

    /// <summary>A panic button; its id is read as text (the apps keep it as a string).</summary>
    [DataContract(Namespace = Epbws.DataNamespace)]
    public class ButtonData
    {
        [DataMember] public string ButtonId { get; set; }
        [DataMember] public string AlertTitle { get; set; }
        [DataMember] public string IconIndex { get; set; }
        [DataMember] public string HotKeyCode { get; set; }
        [DataMember] public string HotKeyModifier { get; set; }
        [DataMember] public string Severity { get; set; }
    }

    /// <summary>The profile a machine's user edits, with the keys that name the machine.</summary>
    [DataContract(Namespace = Epbws.DataNamespace)]
    public class UpdateUserData
    {
        [DataMember] public string ClientGuid { get; set; }
        [DataMember] public string MachineGuid { get; set; }
        [DataMember] public string UserFirstName { get; set; }
        [DataMember] public string UserLastName { get; set; }
        [DataMember] public string UserDepartment { get; set; }
        [DataMember] public string UserLocation { get; set; }
        [DataMember] public string UserTelephone { get; set; }
        [DataMember] public string UserEmail { get; set; }
    }

    /// <summary>A message put on a client's topic by one of its machines.</summary>
    [DataContract(Namespace = Epbws.DataNamespace)]
    public class SQLMessageDetails
    {
        [DataMember] public string ClientKey { get; set; }
        [DataMember] public string MachineKey { get; set; }
        [DataMember] public int Active { get; set; }
        [DataMember] public string MessageText { get; set; }
        [DataMember] public string MessageType { get; set; }
        [DataMember] public string Label { get; set; }
    }

    /// <summary>A message waiting on a subscription.</summary>
    [DataContract(Namespace = Epbws.DataNamespace)]
    public class SubscriptionMessages
    {
        [DataMember] public string MessageText { get; set; }
        [DataMember] public int ID { get; set; }
        [DataMember] public string Common { get; set; }
    }

    /// <summary>The client side of epbws's contract (the operations the apps call).</summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "Iepbws")]
    public interface Iepbws
    {
        [OperationContract] List<NodeData> GetUserInfo(string clientGUID, string machineGUID);
        [OperationContract] bool SetUserInfo(UpdateUserData updateuserdata);
        [OperationContract] bool EventProcess(int eventType, string events);
        [OperationContract] bool IsTopicExists(string strTopic);
        [OperationContract] bool CreateTopic(string strTopic);
        [OperationContract] bool SubscriptionExists(string strClientKey, string strMachineKey);
        [OperationContract] void CreateSubscriptionSQLMessaging(string strClientKey, string strMachineKey);
        [OperationContract] void SetMessageDetails(SQLMessageDetails sQLMessage);
        [OperationContract] string GetMachineReceivers(string strClientkey, string buttonid);
        [OperationContract] List<SubscriptionMessages> getMessageByClientSubscription(string strTopic, string strSubscription);
        [OperationContract] void CompleteMessage(string strtopic, string strsubscription, string strMessageID);
    }

    internal static class Epbws
    {
        internal const string DataNamespace = "http://schemas.datacontract.org/2004/07/ClientService";

        private static readonly ConcurrentDictionary<string, ChannelFactory<Iepbws>> Factories =
            new ConcurrentDictionary<string, ChannelFactory<Iepbws>>();

        /// <summary>Runs one operation on a fresh channel to the service at url.</summary>
        internal static T Call<T>(string url, Func<Iepbws, T> operation)
        {
            var factory = Factories.GetOrAdd(url, u => new ChannelFactory<Iepbws>(
                new BasicHttpBinding { MaxReceivedMessageSize = 4 * 1024 * 1024 }, new EndpointAddress(u)));
            var channel = factory.CreateChannel();
            try
            {
                var result = operation(channel);
                ((IClientChannel)channel).Close();
                return result;
            }
            catch
            {
                ((IClientChannel)channel).Abort();
                throw;
            }
        }
    }
}

namespace EpbSharedLib.SharedClasses
{
    /// <summary>This machine's calls to epbws.</summary>
    public interface IDispatcherProxy
    {
        /// <summary>The user data, from this process's copy when it has one.</summary>
        UserData GetUserData();
        /// <summary>noCache true asks the server; false answers from this process's copy when it has one.</summary>
        UserData GetUserData(bool noCache);
        UserData GetUserDataNoCache();
        bool SetUserInfo(UpdateUserData updateUserData);
        string getMachineRecievers(string clientGuid, string buttonId);
        bool ReportEvent(EventType eventType, string events);
        ISettings GetSettings();
        /// <summary>Hands an alert or a confirmation (any object of that shape) to the push library.</summary>
        void TriggerPushSessionTopicNoticiation(string eventType, object alert, object alertConfirmation);

        bool IsTopicExists(string topic);
        bool CreateTopic(string topic);
        bool SubscriptionExists(string clientKey, string machineKey);
        void CreateSubscriptionSQLMessaging(string clientKey, string machineKey);
        void SetMessageDetails(SQLMessageDetails message);
        List<SubscriptionMessages> getMessageByClientSubscription(string topic, string subscription);
        void CompleteMessage(string topic, string subscription, string messageId);
    }

    /// <summary>
    /// Calls epbws over SOAP (basicHttpBinding) at the EpbwsUrl of its settings, for the machine
    /// those settings name.
    /// </summary>
    public class DispatcherProxy : IDispatcherProxy
    {
        private static readonly ConcurrentDictionary<string, UserData> Cache = new ConcurrentDictionary<string, UserData>();
        private readonly ISettings settings;

        public DispatcherProxy() : this(new MachineSettings()) { }

        public DispatcherProxy(ISettings settings)
        {
            this.settings = settings;
        }

        private string CacheKey => settings.ClientGuid + "|" + settings.MachineGuid;

        public UserData GetUserData() => GetUserData(false);

        public UserData GetUserData(bool noCache)
        {
            if (!noCache && Cache.TryGetValue(CacheKey, out var cached)) return cached;
            return GetUserDataNoCache();
        }

        /// <summary>
        /// Asks the server; null when the machine is unknown or the server can't be reached. A
        /// found user replaces this process's copy.
        /// </summary>
        public UserData GetUserDataNoCache()
        {
            try
            {
                var nodes = Epbws.Call(settings.EpbwsUrl, s => s.GetUserInfo(settings.ClientGuid, settings.MachineGuid));
                var user = nodes?.FirstOrDefault()?.nodeuserdata?.FirstOrDefault();
                if (user != null) Cache[CacheKey] = user;
                return user;
            }
            catch (Exception exc)
            {
                ELogger.Log(exc, "GetUserInfo failed:");
                return null;
            }
        }

        public bool SetUserInfo(UpdateUserData updateUserData) =>
            Epbws.Call(settings.EpbwsUrl, s => s.SetUserInfo(updateUserData));

        /// <summary>The GUIDs of the machines that receive the button's alerts, in one string.</summary>
        public string getMachineRecievers(string clientGuid, string buttonId) =>
            Epbws.Call(settings.EpbwsUrl, s => s.GetMachineReceivers(clientGuid, buttonId));

        public bool ReportEvent(EventType eventType, string events) =>
            Epbws.Call(settings.EpbwsUrl, s => s.EventProcess((int)eventType, events));

        public ISettings GetSettings() => settings;

        /// <summary>
        /// Copies the given alert or confirmation into the push library's own models (same member
        /// names) and publishes it for this client through PushTechBussinessEntity.
        /// </summary>
        public void TriggerPushSessionTopicNoticiation(string eventType, object alert, object alertConfirmation)
        {
            var entity = new galleRaEventEntity
            {
                EventType = eventType,
                clientGuid = settings.ClientGuid,
                Alert = Copy<galleRaPushTech.ClientInterface.galleRaModels.Alert>(alert),
                AlertConfirmation = Copy<AlertConfirmation>(alertConfirmation)
            };
            PushTechBussinessEntity.Instance.TriggerPushSessionTopicNoticiation(entity);
        }

        private static T Copy<T>(object source) where T : class =>
            source == null ? null : source as T ?? JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));

        public bool IsTopicExists(string topic) => Epbws.Call(settings.EpbwsUrl, s => s.IsTopicExists(topic));

        public bool CreateTopic(string topic) => Epbws.Call(settings.EpbwsUrl, s => s.CreateTopic(topic));

        public bool SubscriptionExists(string clientKey, string machineKey) =>
            Epbws.Call(settings.EpbwsUrl, s => s.SubscriptionExists(clientKey, machineKey));

        public void CreateSubscriptionSQLMessaging(string clientKey, string machineKey) =>
            Epbws.Call(settings.EpbwsUrl, s => { s.CreateSubscriptionSQLMessaging(clientKey, machineKey); return true; });

        public void SetMessageDetails(SQLMessageDetails message) =>
            Epbws.Call(settings.EpbwsUrl, s => { s.SetMessageDetails(message); return true; });

        public List<SubscriptionMessages> getMessageByClientSubscription(string topic, string subscription) =>
            Epbws.Call(settings.EpbwsUrl, s => s.getMessageByClientSubscription(topic, subscription));

        public void CompleteMessage(string topic, string subscription, string messageId) =>
            Epbws.Call(settings.EpbwsUrl, s => { s.CompleteMessage(topic, subscription, messageId); return true; });
    }
}
