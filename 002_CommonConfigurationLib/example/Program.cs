// Example: CommonConfigurationService against the running epbws host (URL in App.config).
using System;
using System.ServiceModel;
using ClientService;
using CommonConfigurationLib.epbwservice;
using CommonConfigurationServiceLib;

namespace ConfigExample
{
    internal static class Program
    {
        private static void Main()
        {
            var service = new CommonConfigurationService();
            var setting = service.ConnectionSetting("SQL");
            Console.WriteLine("ConnectionSetting(\"SQL\"): " + setting.ConnectionString);

            // A topic to find: created through epbws's own CreateTopic at the same URL.
            var url = new BasicHttpsBinding_Iepbws().Url;
            var epbws = new ChannelFactory<Iepbws>(new BasicHttpBinding(), url).CreateChannel();
            epbws.CreateTopic("ExampleTopic");

            Console.WriteLine("IsTopicExists(\"ExampleTopic\"): " + service.IsTopicExists("ExampleTopic"));
            Console.WriteLine("IsTopicExists(\"NoSuchTopic\"): " + service.IsTopicExists("NoSuchTopic"));
        }
    }
}
