// CommonConfigurationService's two calls through the SOAP proxy, against the epbws host and the SQL Server stand-in.
using System;
using System.Configuration;
using System.ServiceModel;
using ClientService;
using CommonConfigurationLib.Properties;
using CommonConfigurationServiceLib;
using EpbTests;
using Xunit;

namespace CommonConfiguration.Tests
{
    public class CommonConfigurationServiceTests : IClassFixture<EpbwsFixture>
    {
        private const string UrlSetting = "CommonConfigurationLib_epbwservice_epbws";

        static CommonConfigurationServiceTests()
        {
            // Mono's settings provider reads only the entry assembly's config, which a test run lacks:
            // hand the proxy the URL this project's App.config gives it.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/" + typeof(Settings).FullName);
            Settings.Default[UrlSetting] = section.Settings.Get(UrlSetting).Value.ValueXml.InnerText;
        }

        [Fact]
        public void ConnectionSettingGivesTheConnectionStringOfTheType()
        {
            var service = new CommonConfigurationService();

            Assert.Equal(EpbwsFixture.MessagingConnectionString, service.ConnectionSetting("SQL").ConnectionString);
            Assert.Equal(EpbwsFixture.ConnectionString, service.ConnectionSetting("connectionString").ConnectionString);
        }

        [Fact]
        public void IsTopicExistsIsTrueForACreatedTopicOnly()
        {
            string topic = "Topic" + Guid.NewGuid().ToString("N");
            new ChannelFactory<Iepbws>(new BasicHttpBinding(), EpbwsFixture.ServiceUrl).CreateChannel().CreateTopic(topic);

            var service = new CommonConfigurationService();
            Assert.True(service.IsTopicExists(topic));
            Assert.False(service.IsTopicExists("Other" + topic));
        }
    }
}
