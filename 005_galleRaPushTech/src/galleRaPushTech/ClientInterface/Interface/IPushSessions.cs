/*
 * Declares the publishing side: creating topics, naming them by client guid, sending an event
 * entity, setting session properties, and closing with an out flag.
 */
using System.Collections.Generic;
using galleRaPushTech.ClientInterface.galleRaModels;

namespace galleRaPushTech.ClientInterface.Interface
{
    public interface IPushSessions
    {
        void CreatePushSessionTopic();
        void SetSessionTopic(string ClientGuid);
        void TriggerPushSessionTopicNoticiation(galleRaEventEntity galleRaEventEntity);
        void setSessionProperties(Dictionary<string, string> sessionProperties);
        void ClosePushSessionTopic(out bool isclientclosed);
    }

}
