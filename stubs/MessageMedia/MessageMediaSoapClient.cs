// Stand-in for the MessageMedia SMS SDK, which is not served here. It does the gateway's part:
// each message is appended to an outbox file (path from the SMS_OUTBOX environment variable or
// the "SmsOutbox" app setting), one block per number, so a run can read what was sent.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace MessageMedia.Api
{
    public class MessageMediaSoapClient
    {
        private readonly string userId;

        public MessageMediaSoapClient(string userId, string password)
        {
            this.userId = userId;
        }

        public void SendMessages(string from, List<string> numbers, string text, uint messageId)
        {
            string outbox = Environment.GetEnvironmentVariable("SMS_OUTBOX") ?? ConfigurationManager.AppSettings["SmsOutbox"];
            if (string.IsNullOrEmpty(outbox)) throw new InvalidOperationException("No SMS outbox is configured (SMS_OUTBOX).");
            lock (typeof(MessageMediaSoapClient))
            {
                foreach (string number in numbers)
                    File.AppendAllText(outbox, "FROM: " + from + "\nTO: " + number + "\nID: " + messageId + "\n" + text + "\n----\n");
            }
        }
    }
}
