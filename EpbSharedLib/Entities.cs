using System;
using System.Collections.Generic;
using System.Linq;

namespace EpbSharedLib.Entities
{
    using EpbSharedLib.Enums;

    /// <summary>
    /// An alert as the queue carries it and AlertsList.xml stores it (XmlSerializer, element Alert).
    /// Dispose does no work.
    /// </summary>
    public class Alert : IDisposable
    {
        public int AlertId { get; set; }
        public DateTime AlertDateTime { get; set; }
        public string AlertGuid { get; set; }
        public string AlertTitle { get; set; }
        public string AlertDescription { get; set; }
        public string AlertMemo { get; set; }
        public string MessageGuid { get; set; }
        public string SenderName { get; set; }
        public string SenderMachineName { get; set; }
        public string SenderMachineGuid { get; set; }
        public string SenderLocation { get; set; }
        public string SenderDepartment { get; set; }
        public string SenderTelephone { get; set; }
        public string CellPhoneNumber { get; set; }
        public string SenderEmail { get; set; }
        public int SenderId { get; set; }
        public string SeverityLevel { get; set; }
        public bool Mute { get; set; }
        public bool Confirmed { get; set; }
        public MessageSource AlertMsgSource { get; set; } = MessageSource.Live;

        public void Dispose()
        {
        }
    }
}

namespace EpbSharedLib.Enums
{
    /// <summary>Where an alert shown by the receiver came from.</summary>
    public enum MessageSource
    {
        Live,
        FromEmail,
        Wcf,
        MessageDataGrid,
        Monitor
    }

    public static class SharedCommands
    {
        /// <summary>
        /// The alert view's commands: save the memo, confirm receipt.
        /// </summary>
        public enum AlertView
        {
            Update,
            ConfirmReceipt
        }

        public enum TrayIcon
        {
            ShowMainWindow,
            ExitApplication
        }

        public enum ApiMethodType
        {
            Put
        }
    }

    /// <summary>EventAggregator ids (one meaning, one number, shared with EventMessages).</summary>
    public enum EventTypes
    {
        ProcessNewAlert = 10002,
        ConnectToServerSuccess = 10005,
        SendingDisconnectMsg = 10006,
        SendConfirmReceipt = 10007,
        ExitApplication = 10009
    }

    /// <summary>EventAggregator ids of the receiver's views.</summary>
    public static class EventMessages
    {
        public const int DisplayAlert_Success = 10001;
        public const int ShowAlertMessage = 10003;
        public const int AlertsXmlFile_Updated = 10004;
        public const int Alert_AcknowledgmentSent = 10007;
        public const int ConfirmReceipt_Success = 10008;
    }

    /// <summary>The eventType of epbws's EventProcess, shared with the server.</summary>
    public enum EventType
    {
        Alert = 1,
        Confirm = 2
    }
}

namespace EpbSharedLib.Utilities
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// key=value pairs joined by commas, the form epbws's ToValueByKey reads back. Nothing is
        /// escaped, so a value holding ',' or '=' does not come back.
        /// </summary>
        public static string ToCsv(this Dictionary<string, string> valueByKey)
        {
            return string.Join(",", valueByKey.Select(kv => $"{kv.Key}={kv.Value}"));
        }
    }
}
