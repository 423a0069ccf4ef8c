/*
 * WCF service contract exposing two operations: checking whether a topic exists and fetching a
 * ConfigurationSetting by connection type.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using CommonConfigurationLib.epbwservice;


namespace CommonConfigurationServiceLib
{
    [ServiceContract]
    public interface ICommonConfigurationService
    {
        [OperationContract]
        bool IsTopicExists(string strTopic);

        [OperationContract]
        ConfigurationSetting ConnectionSetting(string connectionType);
    }
}
