/*
 * Data shapes for alerts and their confirmations. Alert carries an alert's content, its sender
 * details and its local state (memo, mute, confirmation), and the alert-view command reads
 * AlertMemo, OriginalMemo, Confirmed and AlertDateTime to enable its buttons. AlertConfirmation is
 * filled in by the tray view model when a receipt is confirmed and is then sent through the
 * dispatcher proxy. galleRaEventEntity bundles an event type string with either kind and a client
 * id.
 */
using System;
using EpbSharedLib.Enums;

namespace GalneRex.Models
{
    public class galleRaEventEntity
    {
        public String EventType { get; set; }
        public Alert Alert { get; set; }
        public String clientGuid { get; set; }
        public AlertConfirmation AlertConfirmation { get; set; }
    }

    public class AlertConfirmation
    {
        /// <summary>
        /// Copied from the confirmed alert's MessageGuid, which links the confirmation to its
        /// alert.
        /// </summary>
        public virtual string MessageGuid { get; set; }
        /// <summary>
        /// Filled with the machine guid read from the dispatcher settings, or left null if that
        /// lookup fails.
        /// </summary>
        public virtual string ConfirmSenderId { get; set; }
        public string clientId { get; set; }     
        public string buttontitle { get; set; }
        public string machineguid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        /// <summary>
        /// UserId, firstname and lastname stay null when no user data is available at confirmation
        /// time.
        /// </summary>
        public string UserId { get; set; }
        public string severity { get; set; }
        /// <summary>
        /// Set from the local clock (DateTime.Now) when the confirmation is built.
        /// </summary>
        public DateTime confirmationdateTime { get; set; }


    }

    public class Alert : IDisposable
    {
        public int AlertId { get; set; }
        public DateTime AlertDateTime { get; set; }
        public string AlertGuid { get; set; }
        public string AlertTitle { get; set; }
        public virtual string MessageGuid { get; set; }
        public virtual string SenderName { get; set; }
        public virtual string SenderMachineName { get; set; }
        public virtual string SenderMachineGuid { get; set; }
        public virtual string SenderLocation { get; set; }
        public virtual string SenderDepartment { get; set; }
        public virtual string SenderTelephone { get; set; }
        public virtual string SenderCellPhone { get; set; }
        public virtual string SenderEmail { get; set; }
        public virtual int SenderId { get; set; }
        public virtual string SeverityLevel { get; set; }
        public virtual string SeverityLevelColor { get; set; }
        public virtual string AlertDescription { get; set; }
        public virtual string AlertMemo { get; set; }
        /// <summary>
        /// Baseline that the edited AlertMemo is compared with. Update stays disabled while the two
        /// are equal.
        /// </summary>
        public virtual string OriginalMemo { get; set; }
        public virtual bool Mute { get; set; }
        public virtual bool Confirmed { get; set; }
        public virtual string ConfirmedBy { get; set; }
        public virtual int ReceiptCount { get; set; }
        public MessageSource AlertMsgSource { get; set; } //whether the message is sent as the result of a drill or a live alert

        public Alert()
        {
            // Every new Alert starts out as Live unless the source is changed after construction.
            AlertMsgSource = MessageSource.Live;//default
        }

        public void Dispose()
        {
        }
    }
    
}
