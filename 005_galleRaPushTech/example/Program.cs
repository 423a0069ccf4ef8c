using System;
using galleRaPushTech.ClientInterface.galleRaBusinessEntities;
using galleRaPushTech.ClientInterface.galleRaModels;
using PushTechnology.ClientInterface.Client.Features.Topics;
using PushTechnology.ClientInterface.Data.JSON;

namespace PushExample
{
    /// <summary>
    /// Subscribes a value stream to a client's push topic, sends an alert event for that client and
    /// prints the JSON the stream received. Usage: PushExample.exe [client guid]
    /// </summary>
    public static class Program
    {
        private class PrintingStream : IValueStream<IJSON>
        {
            public void OnValue(string topicPath, IJSON oldValue, IJSON newValue) =>
                Console.WriteLine(topicPath + ": " + newValue.ToJSONString());
        }

        public static int Main(string[] args)
        {
            string clientGuid = args.Length > 0 ? args[0] : Guid.NewGuid().ToString();
            var push = PushTechBussinessEntity.Instance;
            push.SubscribePushSessionTopic("galleRa/" + clientGuid.ToUpper(), new PrintingStream());
            push.TriggerPushSessionTopicNoticiation(new galleRaEventEntity
            {
                EventType = "alert",
                clientGuid = clientGuid,
                Alert = new Alert { AlertId = 1, AlertTitle = "Panic", SenderName = "Front desk", AlertDateTime = DateTime.Now }
            });
            push.ClosePushSessionTopic(out bool closed);
            return closed ? 0 : 1;
        }
    }
}
