/*
 * Turns a string dictionary into one line of key=value pairs and parses such a line back,
 * stripping the chosen quote characters from each value, and declares the WCF service contract for
 * client user data, events, SMS, settings and topic or subscription messaging.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.Data.SqlClient;
using System.Configuration;
using System.Net.Mail;
using RestSharp;

#endregion Using Directives

namespace ClientService
{
    internal static class ExtensionMethods

    {
        /// <summary>
        /// Pairs follow the dictionary's key order; for example {a:1, b:2} with quote '"' gives
        /// a="1",b="2", and with the default '\0' gives a=1,b=2.
        /// </summary>
        internal static string ToCsv(this Dictionary<string, string> valueByKey, char separator = ',', char quote = '\0')
        {
            var csv = new System.Text.StringBuilder();
            foreach (var key in valueByKey.Keys)
            {
                if (csv.Length > 0) csv.Append(separator);
                // A '\0' quote means values are written bare, with no wrapping character.
                if (quote == '\0') csv.AppendFormat("{0}={1}", key, valueByKey[key]);
                else csv.AppendFormat("{0}={1}{2}{3}", key, quote, valueByKey[key], quote);
            }
            return csv.ToString();
        }

        /// <summary>
        /// Splits on the separator, then on '='; with quote '"', the text a="1",b="2" yields {a:1,
        /// b:2}.
        /// </summary>
        internal static Dictionary<string, string> ToValueByKey(this string csv, char separator = ',', char quote = '\0')
        {
            var valueByKey = new Dictionary<string, string>();
            foreach (var values in csv.Split(separator))
            {
                string[] tokens = values.Split('=');
                // A piece with no '=' or with a value holding another '=' is skipped; a repeated
                // key makes Dictionary.Add throw.
                if (tokens.Length == 2)
                    valueByKey.Add(tokens[0], tokens[1].TrimmedOf(quote.ToString()));
            }
            return valueByKey;
        }

        /// <summary>
        /// Trims the same characters from both ends.
        /// </summary>
        internal static string TrimmedOf(this string subject, string charsToTrim)
        {
            return TrimmedOf(subject, charsToTrim, charsToTrim);
        }

        /// <summary>
        /// Each character of the trim strings counts separately, so "ab" trims any run of 'a' or
        /// 'b'.
        /// </summary>
        internal static string TrimmedOf(this string subject, string charsToTrimLeft, string charsToTrimRight)
        {
            string subjectTrimmed = subject;
            int leftPos = 0;
            while (leftPos < subject.Length && charsToTrimLeft.Contains(subject[leftPos].ToString())) leftPos++;
            // The right scan stops at leftPos so the two scans never cross; for "\"\"" trimmed of
            // '"', leftPos ends at 2 and rightPos at 1.
            int rightPos = subject.Length - 1;
            while (rightPos >= leftPos && charsToTrimRight.Contains(subject[rightPos].ToString())) rightPos--;
            // A subject made only of trimmed characters, or an empty one, gives an empty string.
            if (rightPos < leftPos) subjectTrimmed = string.Empty;
            else subjectTrimmed = subjectTrimmed.Substring(leftPos, rightPos - leftPos + 1);

            return subjectTrimmed;
        }
    }

    [ServiceContract]
    public interface Iepbws
    {
        /// <summary>
        /// Only this operation is exposed as an HTTP GET with JSON; the UriTemplate binds the
        /// clientGUID and machineGUID query values to the parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "UserData?clientGUID={clientGUID}&machineGUID={machineGUID}")]
        List<NodeData> GetUserInfo(string clientGUID, string machineGUID);

        /// <summary>
        /// These later operations have no WebInvoke attribute, so only their OperationContract
        /// marking applies.
        /// </summary>
        [OperationContract]
        bool SetUserInfo(UpdateUserData updateuserdata);

        [OperationContract]
        bool RemUserInfo(string machineGUID);

        [OperationContract]
        bool EventProcess(int eventType, string events);

        [OperationContract]
        bool SendSMS(string toNumber);

        [OperationContract]
        ConfigurationSetting ConfigurationSettings(string connectionType);

        [OperationContract]
        bool IsTopicExists(string strTopic);

        [OperationContract]
        bool CreateTopic(string strTopic);

        [OperationContract]
        bool SubscriptionExists(string strClientKey, string strMachineKey);

        [OperationContract]
        void CreateSubscriptionSQLMessaging(string strClientKey, string strMachineKey);

        [OperationContract]
        void SetMessageSettings(string strClientKey, string strMachineKey, string strMessageClient);

        [OperationContract]
        void SetMessageDetails(SQLMessageDetails sQLMessage);

        [OperationContract]
        string GetMachineReceivers(string strClientkey, string buttonid);

        [OperationContract]
        List<SubscriptionMessages> getMessageByClientSubscription(string strTopic, string strSubscription);

        [OperationContract]
        void CompleteMessage(string strtopic, string strsubscription, string strMessageID);

        [OperationContract]
        string GetMessageSettings(string strClientKey, string strMachineKey);

        [OperationContract]
        string GetMessagingTables(string strMachineKey);

        [OperationContract]
        string CheckMessagesAvailability(string strsubscription);
    }
}
