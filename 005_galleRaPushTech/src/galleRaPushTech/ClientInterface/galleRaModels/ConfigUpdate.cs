/*
 * Carries a config update as two plain strings: an action and its arguments.
 */
using System.Xml.Serialization;

namespace galleRaPushTech.ClientInterface.galleRaModels
{
    public class ConfigUpdate
    {
        public string UpdateAction { get; set; }
        public string ActionArgs { get; set; }
    }
}
