/*
 * Holds, as constants, JSON names used with the SmartHQ cloud, grouped by the device list,
 * websocket messages, commands and the start and stop services, so each name is spelt in one
 * place.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// JSON names used with the SmartHQ cloud.
    /// </summary>
    public static class SOLNOTECJson
    {
        // ----- device list
        public const string cDevices = "devices";
        /// <summary>
        /// The stub cloud's device list answer carries these two beside devices, each entry an
        /// object with an id; together they give the page count, for example 5 appliances at page
        /// size 2 give pages 1 to 3.
        /// </summary>
        public const string cTotalCount = "totalCount";
        public const string cPageSize = "pageSize";

        // ----- websocket messages
        public const string cResource = "resource";
        public const string cRequest = "request";
        public const string cRegister = "register";
        public const string cPing = "ping";
        public const string cUri = "uri";
        public const string cUuid = "uuid";
        public const string cEntities = "entities";
        public const string cAlerts = "alerts";
        public const string cNamespaces = "namespaces";
        public const string cServices = "services";
        public const string cNotifications = "notifications";
        public const string cSubscriptions = "subscriptions";
        /// <summary>
        /// After each accepted command, the stub cloud pushes a message whose resource is
        /// propertiesChanged, with the service key and its new state, then one whose resource is
        /// commandResponse, with the commandType and a status.
        /// </summary>
        public const string cPropertiesChanged = "propertiesChanged";
        public const string cDataModelUpdated = "dataModelUpdated";
        public const string cAlertsSelected = "alertsSelected";
        public const string cAlertType = "alertType";
        public const string cPublish = "publish";
        public const string cCommandResponse = "commandResponse";
        public const string cMessage = "message";
        public const string cOpCode = "opCode";
        public const string cDeviceRemoved = "deviceRemoved";
        public const string cStatus = "status";

        // ----- commands
        public const string cData = "data";
        public const string cCommandRequest = "commandRequest";
        public const string cCommandType = "commandType";
        /// <summary>
        /// The stub cloud matches these three request values against a service's own fields to pick
        /// the service a command goes to, and all three must match.
        /// </summary>
        public const string cServiceType = "serviceType";
        public const string cDomainType = "domainType";
        public const string cServiceDeviceType = "serviceDeviceType";
        public const string cTriggerAlerts = "triggerAlerts";
        public const string cCyclicCommand = "cyclicCommand";
        public const string cBinaryCommand = "binaryCommand";
        public const string cBoolean = "boolean";
        public const string cSwitchStringCommand = "switchStringCommand";
        public const string cSwitchString = "switchString";
        public const string cFahrenheitRangeCommand = "fahrenheitRangeCommand";
        public const string cFahrenheit = "fahrenheit";
        public const string cIntegerRangeCommand = "integerRangeCommand";
        public const string cIntegerData = "integerData";

        // ----- start and stop services: the run.start / run.stop domains under end.run
        public const string cDynamicAlert = "end.run";
        public const string cStart = "run.start";
        public const string cStop = "run.stop";
    }
}
