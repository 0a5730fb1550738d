using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Service embodiment: entity names and lookups
    /// </summary>
    public partial class SmartHQService
    {
        #region names of the service entity

        private const string cServiceId = "key";
        private const string cServiceType = "serviceType";
        private const string cDomainType = "domainType";
        private const string cServiceDeviceType = "serviceDeviceType";
        private const string cSupportedCommands = "supportedCommands";
        private const string cConfig = "config";
        private const string cState = "state";
        private const string cTimestamp = "lastStateTime";

        private const string cColonSpace = ": ";
        private const string cSpaceDash = " - ";

        #endregion names of the service entity

        /// <summary>
        /// The text after the last '/', or the whole value when it has none
        /// </summary>
        public string tail(string value) => value.Substring(value.LastIndexOf('/') + 1);

        /// <summary>
        /// A state item, null when missing
        /// </summary>
        public JToken find(string name) => state[name];
    }
}
