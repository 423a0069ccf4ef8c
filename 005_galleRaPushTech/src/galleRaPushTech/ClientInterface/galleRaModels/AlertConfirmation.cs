using System;

namespace galleRaPushTech.ClientInterface.galleRaModels
{
    /// <summary>
    /// Three values for message sources; none of the code here reads them.
    /// </summary>
    public enum MessageSource
    {
        RaiseAlertMessage,
        DataGrid,
        None
    }
    public class AlertConfirmation
    {
        /// <summary>
        /// The two virtual properties can be overridden by derived types; the rest are plain stored
        /// values.
        /// </summary>
        public virtual string MessageGuid { get; set; }
        public virtual string ConfirmSenderId { get; set; }
        public string clientId { get; set; }
        public string buttontitle { get; set; }
        public string machineguid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string UserId { get; set; }
        public string severity { get; set; }
        public DateTime confirmationdateTime { get; set; }
    }
}
