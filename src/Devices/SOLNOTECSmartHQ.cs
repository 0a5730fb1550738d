using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// SmartHQ cloud integration.
    ///
    /// Talks to the SmartHQ cloud (v2 REST API).  After linking, every appliance
    /// on the account is loaded as a SmartHQAppliance, a websocket subscribes to
    /// live changes, and alerts, cycles and controls flow back through
    /// onAdd / onUpdate / onRemove / onAlert.
    /// </summary>
    public class SOLNOTECSmartHQ : SOLNOTECBaseActions
    {
        public static string cApiUrl = "https://client.mysmarthq.com/v2/";
        public const string cClientId = "YOUR_CLIENT_ID";
        public const string cClientSecret = "YOUR_CLIENT_SECRET";
        public const string cRedirect = "https://redirect.example/smarthq/";

        /// <summary>Websocket keep-alive interval.</summary>
        public const int cPingSeconds = 60;
        /// <summary>Delay before reopening a dropped websocket.</summary>
        public const int cReopenSeconds = 5;

        private readonly object apiSync = new object();     // serialises REST calls (share one request object)

        private SOLNOTECHttp apiHttp;                          // shared for all REST calls (apiSync)
        private SmartHQAuth auth;
        private CPLLCWS socket;

        private SOLNOTECTimer pingTimer;                       // keep-alive + staleness guard
        private SOLNOTECTimer reopenTimer;                     // one-shot reconnect
        private DateTime lastSocketActivity = DateTime.MinValue;

        private bool ending;
        public Action<string> onToken;

        public Action<SmartHQAppliance, string> onAlert;
        public Action<SmartHQAppliance> onRemove;

        // Connection info (for access token / reconnect on a later boot)
        private string _clientId = cClientId;
        private string _clientSecret = cClientSecret;
        private string _redirectUri = cRedirect;
        private string _region = "US";

        /// <summary>Devices by SmartHQ device id.</summary>
        private Dictionary<string, SmartHQAppliance> _devices = new Dictionary<string, SmartHQAppliance>();

        // ----- member methods

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public SOLNOTECSmartHQ() : base() { }

        public string clientId { get { return _clientId; } set { _clientId = value; } }
        public string clientSecret { get { return _clientSecret; } set { _clientSecret = value; } }
        public string redirectUri { get { return _redirectUri; } set { _redirectUri = value; } }
        public string region { get { return _region; } set { _region = value; } }

        /// <summary>Current access token.</summary>
        public string token { get { return auth?.token ?? string.Empty; } }

        /// <summary>True while the live websocket is connected.</summary>
        public bool isStreaming { get { return socket?.Connected ?? false; } }

        /// <summary>All appliances on the account, keyed by SmartHQ device id.</summary>
        public Dictionary<string, SmartHQAppliance> Devices { get { return _devices; } private set { _devices = value; } }

        /// <summary/>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECSmartHQ.setConsole");

            if (apiHttp != null)
                apiHttp.onConsole = console;
            if (auth != null)
                auth.onConsole = console;
            if (socket != null)
                socket.onConsole = console;

            // The device list is locked because loads and socket events add and remove entries
            // from other threads.
            lock (Devices)
                foreach (var d in Devices.Values)
                    d.onConsole = console;
        }

        /// <summary>Sign in, load the account's appliances and open the live stream.</summary>
        /// <param name="username">account user name</param>
        /// <param name="password">account password</param>
        /// <param name="saved">saved token from an earlier link</param>
        /// <returns>true when linked</returns>
        public bool Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.Link: username=" + username);

            try
            {
                onBegin?.Invoke();

                // Any earlier stream and timers are torn down before relinking, so old callbacks
                // cannot act against the new session.
                disconnect();
                isLinked = false;

                // ----- dispose of any existing sessions

                auth?.Dispose();

                // ----- start a new authentication session

                auth = new SmartHQAuth(clientId, clientSecret, redirectUri);
                auth.region = region;
                auth.timeout = 20;
                auth.onConsole = onConsole;
                auth.onException = onException;

                // Auth errors only report through onError; they do not close the stream
                // themselves.
                auth.onError = authError;
                auth.onInvalidLogin = loginInvalid;
                auth.onToken = saveToken;

                auth.Link(username, password, saved);

                // ----- sync REST session used for all the API work

                apiHttp?.Dispose();
                apiHttp = new SOLNOTECHttp(false, true);
                apiHttp.onConsole = onConsole;
                apiHttp.onException = onException;
                apiHttp.Link(cApiUrl, 20, SOLNOTECHttp.cApplicationJson);
                apiHttp.AddAcceptHeader(SOLNOTECHttp.cApplicationJson);

                // ----- load the account and start the live stream

                if (!loadDevices())
                    return false;

                // ending is cleared only after devices load, so a failed link leaves reconnects
                // disabled after an earlier Dispose.
                ending = false;
                connect();

                isLinked = true;

                onEnd?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.Link: ", e);
            }

            return false;
        }

        /// <summary>Release used system resources.</summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.Dispose");

            // Set before disconnect so a socket close raised during teardown does not schedule a
            // reconnect.
            ending = true;

            disconnect();

            apiHttp?.Dispose();
            apiHttp = null;

            auth?.Dispose();
            isLinked = false;
        }

        // ----- REST work ------------------------------------------------

        /// <summary>
        /// Make one REST call, refreshing the access token and retrying once on 401.
        /// Returns the response text, or null on failure.
        /// </summary>
        private string request(string method, string path, string body)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.request: " + method + " " + path);

            // One SOLNOTECHttp instance holds the bearer header and last Response, so concurrent
            // calls would overwrite each other's token and status without this lock.
            lock (apiSync)
            {
                if (apiHttp == null || auth == null)
                    return null;

                for (int attempt = 0; attempt < 2; attempt++)
                {
                    string accessToken = auth.access();
                    // An empty token means authentication could not be obtained; the call gives up
                    // without touching the network and marks the link offline.
                    if (accessToken.Length == 0)
                    {
                        isOnline = false;
                        return null;
                    }

                    apiHttp.AddBearerAuthentication(accessToken);

                    // POST goes to the full cApiUrl + path, while GET passes the relative path to
                    // the session linked to cApiUrl; both end up under the same base.
                    string result = method == SOLNOTECHttp.cPost
                        ? apiHttp.postString(cApiUrl + path, body ?? SOLNOTECHttp.cEmpty, null, SOLNOTECHttp.cApplicationJson)
                        : apiHttp.getString(path, 1);

                    // A missing response (no status) counts as offline; any HTTP status below 500,
                    // including 4xx, counts as online because the cloud answered.
                    HttpStatusCode? code = apiHttp.Response?.StatusCode;
                    int statusCode = code.HasValue ? (int)code.Value : 0;

                    isOnline = statusCode != 0 && statusCode < 500;

                    // A 2xx with no body returns empty rather than null, so callers that treat
                    // null as failure still see success.
                    if (statusCode >= 200 && statusCode < 300)
                        return result ?? string.Empty;

                    // Access token rejected - refresh and retry once
                    if ((code == HttpStatusCode.Unauthorized || code == HttpStatusCode.Forbidden) && attempt == 0)
                    {
                        onConsole?.Invoke("SOLNOTECSmartHQ.request: " + path + " -> " + statusCode + ", refreshing token");
                        // Drops the cached token so the next auth.access() call in the loop
                        // fetches a new one before the retry.
                        auth.invalidate();
                        continue;
                    }

                    onError?.Invoke("SOLNOTECSmartHQ.request: " + method + " " + path + " -> " + (statusCode == 0 ? "no response" : statusCode.ToString()) + ": " + result);
                    return null;
                }
            }

            return null;
        }

        /// <summary>Make a REST call and parse the JSON response.</summary>
        private JObject requestJson(string path)
        {
            string result = request(SOLNOTECHttp.cGet, path, null);
            if (result == null)
                return null;

            try
            {
                return JObject.Parse(result);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.requestJson: " + path, e);
            }

            return null;
        }

        /// <summary>Fetch an arbitrary relative path and return the raw response.</summary>
        /// <param name="url">path relative to the API url</param>
        /// <returns>empty on failure</returns>
        public string Raw(string url)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.Raw: " + url);
            return request(SOLNOTECHttp.cGet, url, null) ?? string.Empty;
        }

        /// <summary>Load the device list and every appliance in it.</summary>
        private bool loadDevices()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.loadDevices");

            try
            {
                var onIds = new HashSet<string>();

                // Pages are capped at 19; for example, with 10 per page an account of more than
                // 190 devices stops loading after page 19.
                for (int page = 1; page < 20; page++)
                {
                    JObject result = requestJson(page == 1
                        ? "SingleComponent_EntityConfigurationWhirlpool/v1/subscriptions/me"
                        : "SingleComponent_EntityConfigurationWhirlpool/v1/subscriptions/me/?page=" + page);

                    if (result == null)
                        return false;

                    JArray devices = result[SOLNOTECJson.cDevices] as JArray ?? new JArray();
                    foreach (JToken device in devices)
                    {
                        string deviceId = (string)device[SmartHQAppliance.cHeaderDeviceId] ?? string.Empty;
                        if (deviceId.Length == 0)
                            continue;

                        onIds.Add(deviceId);

                        JObject appliance = requestJson("OnDemand_Whirlpool/v1/appliances/" + deviceId);
                        // Falls back to the list entry itself when the per-appliance detail
                        // request fails, so the device is still created or updated.
                        updateDevice(appliance ?? device);
                    }

                    // The response carries the total count and page size
                    int totalCount = result[SOLNOTECJson.cTotalCount]?.Value<int>() ?? devices.Count;
                    int pageSize = result[SOLNOTECJson.cPageSize]?.Value<int>() ?? Math.Max(1, devices.Count);
                    // Stops when this page reaches the total, e.g. page 2 with pageSize 10 and
                    // totalCount 15 gives 20 >= 15; an empty page also stops it so a wrong total
                    // cannot keep paging.
                    if (page * pageSize >= totalCount || devices.Count == 0)
                        break;
                }

                // Remove anything that is no longer on the account
                List<SmartHQAppliance> stale;
                // Removal runs only after every page loaded; an early failed page returns false
                // first, so a partial list never removes devices.
                lock (this.Devices)
                    stale = this.Devices.Values.Where(d => !onIds.Contains(d.ID)).ToList();
                // removeDevice is called outside the lock because it raises onRemove, and a
                // handler may lock Devices again.
                foreach (var device in stale)
                    removeDevice(device.ID);

                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.loadDevices", e);
            }

            return false;
        }

        /// <summary>Create or update a device from the SmartHQ entity JSON.</summary>
        private void updateDevice(JToken data)
        {
            string deviceId = (string)data?[SmartHQAppliance.cHeaderDeviceId] ?? string.Empty;

            onConsole?.Invoke("SOLNOTECSmartHQ.updateDevice: " + deviceId);

            if (deviceId.Length == 0)
                return;

            bool newDevice;
            SmartHQAppliance device;

            lock (this.Devices)
            {
                newDevice = !this.Devices.TryGetValue(deviceId, out device);
                if (newDevice)
                {
                    device = new SmartHQAppliance();
                    device.onConsole = onConsole;
                    device.onException = onException;
                    device.hub = this;
                    device.isAvailable = true;

                    this.Devices[deviceId] = device;
                }
            }

            // ack runs outside the lock so callbacks and parsing do not hold the Devices lock.
            bool changed = device.ack(data);

            // A new device raises onAdd only, even if ack reported changes; onUpdate is for
            // devices already known.
            if (newDevice)
            {
                onConsole?.Invoke("SOLNOTECSmartHQ.updateDevice: added " + device);
                onAdd?.Invoke(device);
            }
            else if (changed)
                onUpdate?.Invoke(device);
        }

        /// <summary>Remove a device that is no longer on the account.</summary>
        private void removeDevice(string deviceId)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.removeDevice: " + deviceId);

            SmartHQAppliance device;

            lock (this.Devices)
            {
                if (!this.Devices.TryGetValue(deviceId, out device))
                    return;

                this.Devices.Remove(deviceId);
            }

            device.isAvailable = false;
            onRemove?.Invoke(device);
        }

        /// <summary>Return a device by SmartHQ device id.</summary>
        private SmartHQAppliance deviceFor(string deviceId)
        {
            SmartHQAppliance device;

            lock (this.Devices)
                this.Devices.TryGetValue(deviceId ?? string.Empty, out device);

            return device;
        }

        /// <summary>Mark every device unavailable, telling the bridge joins have gone.</summary>
        private void takeOffline()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.takeOffline");

            List<SmartHQAppliance> devices;
            lock (this.Devices)
                devices = this.Devices.Values.ToList();

            // Only devices still available are flipped and reported, so repeated offline passes do
            // not raise duplicate onUpdate events.
            foreach (SmartHQAppliance device in devices.Where(d => d.isAvailable))
            {
                device.isAvailable = false;
                onUpdate?.Invoke(device);
            }
        }

        // ----- websocket --------------------------------------------------

        /// <summary>Open the live stream websocket.</summary>
        private void connect()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.connect");

            try
            {
                if (ending)
                    return;

                JObject result = requestJson("SingleComponent_EntityConfigurationWhirlpool/v1/socket/address");
                string url = (string)result?[SOLNOTECJson.cUri] ?? string.Empty;

                if (url.Length == 0)
                {
                    onError?.Invoke("SOLNOTECSmartHQ.connect: could not get the stream address");
                    // A refused stream address waits 30 seconds (cReopenSeconds * 6) instead of 5,
                    // to slow retries while the cloud refuses.
                    reconnect(cReopenSeconds * 6);   // back off if SmartHQ refuses for a while
                    return;
                }

                // Any earlier socket is disposed before the new one is created, so only one stream
                // delivers events at a time.
                socket?.Dispose();
                socket = new CPLLCWS();
                socket.onConsole = onConsole;
                socket.onException = onException;

                socket.onOpened = socketOpened;
                socket.onMessageReceived = receiveSocket;
                socket.onClosed = socketClosed;
                socket.onError = connection;

                if (!socket.Link(url))
                {
                    reconnect(cReopenSeconds * 6);
                    return;
                }

                socket.Open();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.connect: ", e);
            }
        }

        /// <summary>Tear down the websocket and timers without reconnecting.</summary>
        private void disconnect()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.disconnect");

            pingTimer?.Dispose();
            pingTimer = null;

            reopenTimer?.Dispose();
            reopenTimer = null;

            // The field is cleared before disposal so handlers running during Dispose see no
            // socket and send() becomes a no-op.
            CPLLCWS ws = socket;
            socket = null;

            ws?.Dispose();
        }

        /// <summary>Reopen the websocket after a delay (cancelling a stale one first).</summary>
        private void reconnect(int seconds)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.reconnect: " + seconds + "s");

            // Once Dispose set ending, no new reconnect timer is scheduled, so a closing socket
            // cannot revive the link.
            if (ending)
                return;

            // Replacing the one-shot timer means only the latest reconnect request fires.
            reopenTimer?.Dispose();
            reopenTimer = new SOLNOTECTimer(reconnectTimer, seconds, false, false);
        }

        private void reconnectTimer()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.reconnectTimer");

            if (ending)
                return;

            // If the token is gone (auth failure) don't loop forever; reload the
            // account first - it will recover once SmartHQ is reachable again.
            if (loadDevices())
                connect();
            else
            {
                // On failure every device is reported unavailable and the whole reload is retried
                // every 60 seconds until it succeeds.
                takeOffline();
                reconnect(cPingSeconds);
            }
        }

        private void socketOpened()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.socketOpened");

            // Counting the open as activity keeps the first ping from firing at once.
            lastSocketActivity = DateTime.UtcNow;

            // Subscribe to the device updates
            send(new JObject()
            {
                [SOLNOTECJson.cResource] = SOLNOTECJson.cRegister,
                [SOLNOTECJson.cRequest] = SOLNOTECJson.cEntities,
                [SOLNOTECJson.cEntities] = true,
                [SOLNOTECJson.cAlerts] = true,
                [SOLNOTECJson.cNamespaces] = true,
                [SOLNOTECJson.cServices] = true,
                [SOLNOTECJson.cNotifications] = true
            });

            // Keep the connection alive
            pingTimer?.Dispose();
            // A repeating 60-second timer; the handler itself decides whether a ping is due.
            pingTimer = new SOLNOTECTimer(pingTimerHandler, cPingSeconds, true, false);
        }

        private void socketClosed()
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.socketClosed");

            // The ping timer stops with the socket so nothing sends into a closed stream before
            // the reconnect.
            pingTimer?.Dispose();
            pingTimer = null;

            reconnect(cReopenSeconds);
        }

        /// <summary>Send a keepalive when the stream has gone quiet.</summary>
        private void pingTimerHandler()
        {
            // The 1-second margin lets a 60-second timer tick send a ping even if the last
            // activity was 59.x seconds ago; any traffic in that window skips the ping.
            if ((DateTime.UtcNow - lastSocketActivity).TotalSeconds < cPingSeconds - 1)
                return;

            onConsole?.Invoke("SOLNOTECSmartHQ.pingTimer: ping");

            send(new JObject()
            {
                [SOLNOTECJson.cResource] = SOLNOTECJson.cPing,
                [SOLNOTECJson.cRequest] = SOLNOTECJson.cSubscriptions,
                [SOLNOTECJson.cUuid] = Guid.NewGuid().ToString("N")
            });
        }

        /// <summary>Send a JSON object over the websocket.</summary>
        private void send(JObject data)
        {
            try
            {
                string text = data.ToString(Formatting.None);
                // Outgoing traffic also resets the quiet timer, so a ping is only sent after a
                // full interval with no traffic either way.
                lastSocketActivity = DateTime.UtcNow;
                socket?.Send(text);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.send: ", e);
            }
        }

        /// <summary>Property and alert events pushed by the SmartHQ cloud.</summary>
        private void receiveSocket(string data)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.receiveSocket: " + data);

            try
            {
                lastSocketActivity = DateTime.UtcNow;

                JObject json = JObject.Parse(data);

                string resource = (string)json[SOLNOTECJson.cResource] ?? string.Empty;
                // A missing device id gives a null lookup key, which deviceFor treats as empty, so
                // the result is null and device-specific cases skip the message.
                SmartHQAppliance device = deviceFor((string)json[SmartHQAppliance.cHeaderDeviceId]);

                switch (resource)
                {
                    case SOLNOTECJson.cPropertiesChanged:          // Property values changed
                        if (device != null && device.ackService(json))
                            onUpdate?.Invoke(device);
                        break;

                    case SOLNOTECJson.cDataModelUpdated:
                        if (device != null && device.ackAvailable((string)json[SOLNOTECJson.cNamespaces] ?? string.Empty))
                            onUpdate?.Invoke(device);
                        break;

                    case SOLNOTECJson.cAlertsSelected:             // Alerts: active now and cleared
                        if (device == null)
                            break;

                        JArray alerts = json[SOLNOTECJson.cAlerts] as JArray;
                        if (alerts != null)
                            foreach (JToken alert in alerts)
                                device.ackService(alert);

                        device.lastAlertType = (string)json[SOLNOTECJson.cAlertType] ?? string.Empty;
                        device.lastAlert = SmartHQAppliance.alertWords(device.lastAlertType);
                        device.lastAlertTime = DateTime.Now;

                        onUpdate?.Invoke(device);
                        onAlert?.Invoke(device, device.lastAlert);
                        break;

                    case SOLNOTECJson.cPublish:                    // Outgoing message echo - ignore
                        break;

                    case SOLNOTECJson.cCommandResponse:            // Command result
                        onConsole?.Invoke("SOLNOTECSmartHQ.command: " + (string)json[SOLNOTECJson.cData]?[SOLNOTECJson.cCommandType] + " " + (string)json[SOLNOTECJson.cStatus]);
                        break;

                    case SOLNOTECJson.cMessage:
                        string opCode = (string)json[SOLNOTECJson.cOpCode] ?? string.Empty;

                        // Appliance gone from the account: drop it; otherwise reload that device
                        if (opCode == SOLNOTECJson.cDeviceRemoved)
                        {
                            removeDevice((string)json[SmartHQAppliance.cHeaderDeviceId]);
                            break;
                        }

                        // Any other message reloads that one appliance; if the request fails the
                        // message itself is applied as the device data.
                        JObject loaded = requestJson("OnDemand_Whirlpool/v1/appliances/" + (string)json[SmartHQAppliance.cHeaderDeviceId]);
                        updateDevice(loaded ?? json);
                        break;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSmartHQ.receiveSocket", e);
            }
        }

        // ----- commands ---------------------------------------------------

        /// <summary>
        /// Send a generic SmartHQ command to an appliance service.
        /// </summary>
        /// <param name="device">appliance</param>
        /// <param name="service">service providing the command</param>
        /// <param name="commandType">e.g. SOLNOTECJson.cCyclicCommand</param>
        /// <param name="fields">extra command fields (cyclicCommand, controlPath...)</param>
        /// <returns>true if SmartHQ accepted the command</returns>
        public bool command(SmartHQAppliance device, SmartHQService service, string commandType, Dictionary<string, object> fields = null)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.command: " + device?.Name + " " + service?.serviceType + " " + commandType);

            if (device == null || service == null)
                return false;

            // Unsupported commands are refused locally without a REST call, and reported through
            // onError.
            if (!service.supports(commandType))
            {
                onError?.Invoke("SOLNOTECSmartHQ.command: " + device.Name + " " + service.serviceType + " does not support " + service.domainType + " command " + commandType);
                return false;
            }

            var data = new JObject() { [SOLNOTECJson.cCommandType] = commandType };
            if (fields != null)
                foreach (var f in fields)
                    data[f.Key] = f.Value == null ? new JValue((object)null) : JToken.FromObject(f.Value);

            JObject body = new JObject()
            {
                [SOLNOTECJson.cResource] = SOLNOTECJson.cCommandRequest,
                [SmartHQAppliance.cHeaderDeviceId] = device.ID,
                [SOLNOTECJson.cServiceType] = service.serviceType,
                [SOLNOTECJson.cDomainType] = service.domainType,
                [SOLNOTECJson.cServiceDeviceType] = service.serviceDeviceType,
                [SOLNOTECJson.cData] = data
            };

            // Success only means the REST call returned 2xx; the appliance's result arrives later
            // as a command response on the websocket.
            return request(SOLNOTECHttp.cPost, SOLNOTECJson.cData, body.ToString(Formatting.None)) != null;
        }

        /// <summary>Poke an appliance that answers dynamic alerts (triggerAlerts).</summary>
        public bool trigger(SmartHQAppliance device, SmartHQService service)
        {
            return command(device, service, SOLNOTECJson.cTriggerAlerts);
        }

        // ----- friendly helpers (the common dishwasher cases) -------------

        /// <summary>Start the appliance's current/default cycle.</summary>
        public bool start(SmartHQAppliance device)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.start: " + device?.Name);

            // A dynamic-alert start service is preferred; only without one is a cyclic command
            // used.
            SmartHQService service = device?.find(SOLNOTECJson.cDynamicAlert, SOLNOTECJson.cStart);
            if (service != null)
                return trigger(device, service);

            service = device?.services.Values.FirstOrDefault(s => s.supports(SOLNOTECJson.cCyclicCommand));
            if (service != null)
                return command(device, service, service.supportedCommands.FirstOrDefault(c => c.IndexOf("Start", StringComparison.OrdinalIgnoreCase) >= 0));

            return false;
        }

        /// <summary>Stop/cancel the running cycle.</summary>
        public bool stop(SmartHQAppliance device)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.stop: " + device?.Name);

            SmartHQService service = device?.find(SOLNOTECJson.cDynamicAlert, SOLNOTECJson.cStop);
            if (service != null)
                return trigger(device, service);

            service = device?.services.Values.FirstOrDefault(s => s.supports(SOLNOTECJson.cCyclicCommand));
            if (service != null)
                return command(device, service, service.supportedCommands.FirstOrDefault(c => c.IndexOf("Stop", StringComparison.OrdinalIgnoreCase) >= 0));

            return false;
        }

        /// <summary>Toggle a binary control on/off.</summary>
        public bool toggle(SmartHQAppliance device, SmartHQService service, bool on)
        {
            return command(device, service, SOLNOTECJson.cBinaryCommand, new Dictionary<string, object>() { [SOLNOTECJson.cBoolean] = on });
        }

        /// <summary>Select a named mode (named value or string switch command).</summary>
        public bool setMode(SmartHQAppliance device, SmartHQService service, string mode)
        {
            return command(device, service, SOLNOTECJson.cSwitchStringCommand, new Dictionary<string, object>() { [SOLNOTECJson.cSwitchString] = mode });
        }

        /// <summary>Set a temperature in degrees Fahrenheit.</summary>
        public bool setTemperature(SmartHQAppliance device, SmartHQService service, double fahrenheit)
        {
            return command(device, service, SOLNOTECJson.cFahrenheitRangeCommand, new Dictionary<string, object>() { [SOLNOTECJson.cFahrenheit] = fahrenheit });
        }

        /// <summary>Set a bounded numeric control value.</summary>
        public bool setInteger(SmartHQAppliance device, SmartHQService service, int value)
        {
            return command(device, service, SOLNOTECJson.cIntegerRangeCommand, new Dictionary<string, object>() { [SOLNOTECJson.cIntegerData] = value });
        }

        // ----- events -----------------------------------------------------

        private void authError(string data)
        {
            onError?.Invoke("SOLNOTECSmartHQ.disconnect: " + data);
        }

        private void loginInvalid()
        {
            onInvalidLogin?.Invoke();
        }

        private void saveToken(string data)
        {
            onToken?.Invoke(data);
        }

        private void connection(string data)
        {
            onConsole?.Invoke("SOLNOTECSmartHQ.connection: " + data);
        }
    }
}
