/*
 * Carries one alert as independently settable properties with no checks or set-up of its own, so
 * an unset member keeps its type default: null for strings, zero for numbers, false for flags and
 * DateTime.MinValue for AlertDateTime.
 */
using System;

namespace galleRaPushTech.ClientInterface.galleRaModels
{
    /// <summary>
    /// The library's own copy of the alert carried by a push event (the shape of GalneRex's alert);
    /// Dispose does no work.
    /// </summary>
    public class Alert : IDisposable
    {
        public int AlertId { get; set; }
        public DateTime AlertDateTime { get; set; }
        public string AlertGuid { get; set; }
        public string AlertTitle { get; set; }
        /// <summary>
        /// From here on the properties are virtual, so a subclass may override them; AlertId,
        /// AlertDateTime, AlertGuid, AlertTitle and AlertMsgSource are not virtual and always keep
        /// plain storage.
        /// </summary>
        public virtual string MessageGuid { get; set; }
        public virtual string SenderName { get; set; }
        public virtual string SenderMachineName { get; set; }
        public virtual string SenderMachineGuid { get; set; }
        public virtual string SenderLocation { get; set; }
        public virtual string SenderDepartment { get; set; }
        public virtual string SenderTelephone { get; set; }
        public virtual string SenderEmail { get; set; }
        public virtual int SenderId { get; set; }
        public virtual string SeverityLevel { get; set; }
        public virtual string AlertDescription { get; set; }
        public virtual string AlertMemo { get; set; }
        public virtual bool Mute { get; set; }
        public virtual bool Confirmed { get; set; }
        public virtual string ConfirmedBy { get; set; }
        public virtual int ReceiptCount { get; set; }
        public MessageSource AlertMsgSource { get; set; }

        public void Dispose()
        {
        }
    }
}
