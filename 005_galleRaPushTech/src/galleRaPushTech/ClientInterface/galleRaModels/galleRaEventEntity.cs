namespace galleRaPushTech.ClientInterface.galleRaModels
{

    /// <summary>
    /// Envelope serialized to JSON for both the push topic and the cloud copy; clientGuid chooses
    /// the topic names.
    /// </summary>
    public class galleRaEventEntity
    {
        /// <summary>
        /// could be heart beat, alert, alert confirmation, 
        /// </summary>
        public string EventType { get; set; } //heartbeat, alert, ack, config

        /// <summary>
        /// all alert stuff is encapsulated in this object
        /// </summary>
        public Alert Alert { get; set; }

        /// <summary>
        /// client guid required for topic - to identify message source
        /// </summary>
        public string clientGuid { get; set; }

        public AlertConfirmation AlertConfirmation { get; set; }
    }
}
