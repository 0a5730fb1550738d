using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Service embodiment
    /// </summary>
    public partial class SmartHQService
    {
        /// <summary>
        /// Service ID
        /// </summary>
        public string serviceId { get => _serviceId; }
        internal void setServiceId(string value) => _serviceId = value;

        /// <summary>
        /// Service type (which is a URI like thing)
        /// </summary>
        public string serviceType { get => _serviceType; }
        internal void setServiceType(string value) => _serviceType = value;

        /// <summary>
        /// Service domain (which is a URI like thing)
        /// </summary>
        public string domainType { get => _domainType; }
        internal void setDomainType(string value) => _domainType = value;

        /// <summary>
        /// Service device type (which is like a content type of the service's config and state)
        /// </summary>
        public string serviceDeviceType { get => _serviceDeviceType; }
        internal void setServiceDeviceType(string value) => _serviceDeviceType = value;

        /// <summary>
        /// Supported commands (which is like a list of the functions this service supports)
        /// </summary>
        public List<string> supportedCommands { get => _supportedCommands; }
        internal void setSupportedCommands(List<string> value) => _supportedCommands = value;

        /// <summary>
        /// Rendered state
        /// </summary>
        public JObject state { get => _serviceState; }
        internal void setServiceState(JObject value) => _serviceState = value;

        /// <summary>
        /// Rendered configuration
        /// </summary>
        public JObject config { get => _serviceConfig; }
        internal void setServiceConfig(JObject value) => _serviceConfig = value;

        /// <summary>
        /// Service state last changed on...
        /// </summary>
        public DateTime lastStateTime { get => _lastStateTime; }
        internal void setLastStateTime(DateTime value) => _lastStateTime = value;

        /// <summary>
        /// Indicates it's disabled in config
        /// </summary>
        public bool disabled => state[hfColonSpace.gs.se(68)] is JToken token && token.Type == JTokenType.Boolean && 
            state[hfColonSpace.gs.se(68)].Value<bool>();

        /// <summary>
        /// Determine if the type matches
        /// </summary>
        /// <param name="serviceTail">Tail of service name</param>
        /// <param name="domainTail">Tail of domain name</param>
        public bool matches(string serviceTail, string? domainTail = null)
        {
            // Matches either the whole service type or a tail after the separator, ignoring case.
            if (!serviceType.EndsWith(hfColonSpace.gs.se(440)+serviceTail,StringComparison.OrdinalIgnoreCase)
                && !serviceType.Equals(serviceTail,StringComparison.OrdinalIgnoreCase)) return false;

            // A null domainTail skips the domain check.
            return domainTail == null || domainType.EndsWith(hfColonSpace.gs.se(440)+domainTail,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Indicate the service supports a command type
        /// </summary>
        public bool supports(string commandType) => supportedCommands.Any(n => n == commandType);

        /// <summary>
        /// Get the value of a state item
        /// </summary>
        public string text(string name)
        {
            var node = state[name];
            // A JSON null yields an empty string, as does a missing item.
            if (node != null && node.Type != JTokenType.Null) return (string)node;
            return string.Empty;
        }

        /// <summary>
        /// Get the value of a state item
        /// </summary>
        public int? number(string name)
        {
            var node = state[name];
            // Non-numeric items, strings included, give null.
            if (node == null || !(node.Type == JTokenType.Integer || node.Type == JTokenType.Float)) return null;
            // Floats are rounded to the nearest integer with banker's rounding, so 2.5 becomes 2
            // and 3.5 becomes 4.
            return (int)Math.Round(node.Value<double>());
        }

        /// <summary>
        /// Update service from item received from the API
        /// </summary>
        /// <param name="item">Item from API</param>
        /// <returns>True if item changed state</returns>
        internal bool update(JToken item)
        {
            if (item == null) return false;
            // The state is captured as text before the update so the return value reflects only a
            // state change, not config or identity changes.
            var text = state.ToString();

            // name/identity of item
            setServiceId((string?)item[cServiceId] ?? serviceId);
            // Fields missing from the item keep their previous values, so partial updates are
            // allowed.
            setServiceType((string?)item[cServiceType] ?? serviceType);
            setDomainType((string?)item[cDomainType] ?? domainType);
            setServiceDeviceType((string?)item[cServiceDeviceType] ?? serviceDeviceType);

            // supported commands
            if (item[cSupportedCommands] is JArray commands) setSupportedCommands(commands.Select(c => (string)c).ToList());

            // contents
            if (item[cConfig] is JObject newConfig) setServiceConfig(newConfig);
            // A state that is not a JSON object is ignored and the old state stays.
            if (item[cState] is JObject newState) setServiceState(newState);

            // whence
            if (DateTime.TryParse((string?)item[cTimestamp] ?? string.Empty, out var when)) setLastStateTime(when.ToUniversalTime());

            // indicate changed
            return state.ToString() != text;
        }

        /// <summary>
        /// Display service content
        /// </summary>
        public override string ToString()
        {
            return serviceType + cColonSpace + domainType + cColonSpace + serviceDeviceType + cSpaceDash + state.ToString(Formatting.None);
        }


        #region backing properties for public ones above

        private string _serviceId = string.Empty;
        private string _serviceType = string.Empty;
        private string _domainType = string.Empty;
        private string _serviceDeviceType = string.Empty;
        private List<string> _supportedCommands = new List<string>();
        private JObject _serviceState = new JObject();
        private JObject _serviceConfig = new JObject();
        private DateTime _lastStateTime;
        #endregion backing properties for public ones above


    }
}
