using CommonConfigurationLib.epbwservice;
using System;
using System.Configuration;
using System.Diagnostics;

namespace CommonConfigurationServiceLib
{
    public class CommonConfigurationService : ICommonConfigurationService
    {
        private BasicHttpsBinding_Iepbws renbetoWs;

        [Conditional("DEBUG")]
        private static void DebugMode()
        {
        }

        /// <summary>
        /// If the proxy constructor throws, the exception is passed on to the caller.
        /// </summary>
        public CommonConfigurationService()
        {
            try
            {
                renbetoWs = new BasicHttpsBinding_Iepbws();
            }
            catch (Exception ex)
            {
                //do not handle exceptions, we are stuck if we cannot even get the database connection string
                throw;
            }
        }

        public ConfigurationSetting ConnectionSetting(string connectionType)
        {
            return renbetoWs.ConfigurationSettings(connectionType);
        }

        public bool IsTopicExists(string strTopic)
        {
            bool b = false, exists = false;
            renbetoWs.IsTopicExists(strTopic, out b, out exists);
            // Only the first out value is returned; the second is ignored.
            return b;
        }
    }
}
