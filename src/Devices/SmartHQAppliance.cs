/*
 * Represents one cloud-reported appliance and turns its raw JSON service states into the generic
 * appliance fields of the base class. A whole appliance entity goes through ack, a single service
 * through ackService, and the online flag through ackAvailable. ack and ackService store data in
 * the key-indexed service map, and each of the three methods can then call deviceStatus.
 * deviceStatus recomputes status, cycle, stage, timer, door, start/stop capability, alerts and
 * last-seen time from that map. The static helpers words, alertWords, typeName and tail turn raw
 * identifiers into display labels. The map is shared state guarded by locking on the dictionary
 * itself, and start and stop requests are forwarded to the owning hub.
 */
namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using SOLNOTEC.BaseClass;

    /// <summary>
    /// One GE SmartHQ appliance, built from a cloud.smarthq.* entity. It keeps the appliance's services by key
    /// and derives the generic SOLNOTECApplianceDevice view (status, cycle, stage, timer, door, start/stop, alerts)
    /// from them. Start and stop are handed to the hub.
    /// </summary>
    public class SmartHQAppliance : SOLNOTECApplianceDevice
    {
        public const string cPrefix = "cloud.smarthq.";
        /// <summary>Name of the device id in entities and messages.</summary>
        public const string cHeaderDeviceId = "id";

        /// <summary>Hub (back-reference) that owns the connection.</summary>
        internal SOLNOTECSmartHQ hub;

        /// <summary>cloud.smarthq.* type of this appliance.</summary>
        private string _deviceType = string.Empty;
        /// <summary>Gateway id of this appliance.</summary>
        private string _gatewayId = string.Empty;

        /// <summary>All services of this appliance, by service key.</summary>
        private Dictionary<string, SmartHQService> _services = new Dictionary<string, SmartHQService>();

        /// <summary>Alert types reported for this appliance.</summary>
        private List<string> _alertTypes = new List<string>();
        /// <summary>Last alert type that fired.</summary>
        private string _lastAlertType = string.Empty;

        /// <summary>
        /// Sets a default manufacturer. ack replaces it only when the entity carries manufacturer
        /// or thingManufacturer.
        /// </summary>
        public SmartHQAppliance()
        {
            this.Manufacturer = "GE";
        }

        /// <summary>cloud.smarthq.* type of the appliance.</summary>
        public string deviceType { get { return this._deviceType; } private set { this._deviceType = value; } }

        /// <summary>Kind of appliance: the last dot-segment of the type.</summary>
        public string kind { get { return this.deviceType.Substring(this.deviceType.LastIndexOf('.') + 1); } }

        /// <summary>Gateway id of the appliance.</summary>
        public string gatewayId { get { return this._gatewayId; } private set { this._gatewayId = value; } }

        /// <summary>Services by key.</summary>
        public Dictionary<string, SmartHQService> services { get { return this._services; } private set { this._services = value; } }

        /// <summary>Alert types reported for this appliance.</summary>
        public List<string> alertTypes { get { return this._alertTypes; } private set { this._alertTypes = value; } }

        /// <summary>Last alert type that fired.</summary>
        public string lastAlertType { get { return this._lastAlertType; } internal set { this._lastAlertType = value; } }

        /// <summary>Whether the appliance has a run status service.</summary>
        public bool hasRunStatus { get { return this.runStatus != null; } }

        /// <summary>Tail of the run status.</summary>
        public string geRunStatus { get { return SmartHQAppliance.tail(this.runStatus != null ? this.runStatus.text("runStatus") : null); } }

        /// <summary>Tail of the cycle.</summary>
        public string geCycle { get { return SmartHQAppliance.tail(this.runStatus != null ? this.runStatus.text("cycle") : null); } }

        /// <summary>Tail of the sub cycle.</summary>
        public string geSubCycle { get { return SmartHQAppliance.tail(this.runStatus != null ? this.runStatus.text("subCycle") : null); } }

        /// <summary>
        /// Logs and then forwards to the hub. With no hub attached, only the log line is produced
        /// and no command is sent.
        /// </summary>
        public override void setStart()
        {
            this.onConsole?.Invoke("[DEVICE][SmartHQ] " + this.Name + " start\r\n");
            this.hub?.start(this);
        }

        /// <summary>
        /// Mirrors setStart. Without a hub the stop request is only logged.
        /// </summary>
        public override void setStop()
        {
            this.onConsole?.Invoke("[DEVICE][SmartHQ] " + this.Name + " stop\r\n");
            this.hub?.stop(this);
        }

        /// <summary>
        /// Case-insensitive exact matches that words checks before its generic splitting. They give
        /// labels the splitter would not produce, such as "in_use" becoming "In Progress" instead
        /// of "In Use". "none" and "unknown" become an empty label.
        /// </summary>
        private static readonly Dictionary<string, string> overrideNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "end_of_run", "Cycle Complete" },
            { "in_use", "In Progress" },
            { "in_progress", "In Progress" },
            { "delay_start", "Delay Start" },
            { "quick_chill", "Quick Chill" },
            { "quick_freeze", "Quick Freeze" },
            { "power_freeze", "Power Freeze" },
            { "power_cool", "Power Cool" },
            { "sabbath", "Sabbath" },
            { "vacation", "Vacation" },
            { "self_clean", "Self Clean" },
            { "sanitize", "Sanitize" },
            { "turbo_cool", "Turbo Cool" },
            { "window_fan", "Window Fan" },
            { "defrost", "Defrost" },
            { "automatic", "Automatic" },
            { "manual", "Manual" },
            { "auto", "Auto" },
            { "cool", "Cool" },
            { "fan_only", "Fan Only" },
            { "dry", "Dry" },
            { "heat", "Heat" },
            { "eco", "Eco" },
            { "none", string.Empty },
            { "unknown", string.Empty }
        };

        /// <summary>
        /// Display label for a GE value: exact overrides first, otherwise the value split on '_' and '.'
        /// with each word capitalized (eg. "off_auto" -> "Off Auto").
        /// </summary>
        public static string words(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Override lookup ignores case, so "SELF_CLEAN" yields "Self Clean" here without
            // reaching the splitter.
            if (overrideNames.TryGetValue(value, out string name)) return name;
            // Both separators are unified to '.' and empty pieces are dropped. For "a__b" this
            // gives ["a","b"], so Substring(0,1) below never sees an empty word.
            string[] parts = value.Replace('_', '.').Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Each word is capitalized and the rest lower-cased. For example, "ECO_MODE" gives
            // "Eco Mode".
            return string.Join(" ", parts.Select(p => p.Substring(0, 1).ToUpperInvariant() + p.Substring(1).ToLowerInvariant()));
        }

        /// <summary>
        /// Display label for an alert type. A trailing numeric sensor id is dropped and shown one-based
        /// in the labels that name a sensor.
        /// </summary>
        public static string alertWords(string alertType)
        {
            // Replace removes the marker wherever it appears, not only at the start, before any
            // pattern below is tried.
            string value = (alertType ?? string.Empty).Replace("washer_needs_service_", string.Empty);
            // The three pattern checks run before the sensor id is stripped. They return the
            // captured text unchanged, still lower case with underscores, so
            // "blue_gel_pod_detected" gives "blue_gel Pod Detected" because \w also matches '_'.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(value, @"^(\w+)_pod_detected$");
            if (m.Success) return m.Groups[1].Value + " Pod Detected";
            // Accepts only lower-case letters ending in 's', for example "suds_detected" gives
            // "suds Detected". A value with an underscore before "_detected" does not match here.
            m = System.Text.RegularExpressions.Regex.Match(value, @"^([a-z]+s)_detected$");
            if (m.Success) return m.Groups[1].Value + " Detected";
            // For example, "salt_too_low" gives "salt Too Low". Underscores inside the captured
            // part are kept.
            m = System.Text.RegularExpressions.Regex.Match(value, @"^([a-z_]+)_too_low$");
            if (m.Success) return m.Groups[1].Value + " Too Low";
            System.Text.RegularExpressions.Match sensorId = System.Text.RegularExpressions.Regex.Match(value, @"_(\d+)$"); // trailing sensor id
            // The id is shown one-based, so a trailing "_0" becomes " 1".
            string sensor = sensorId.Success ? string.Format(" {0}", Int32.Parse(sensorId.Groups[1].Value) + 1) : string.Empty;
            // Match.Index points at the underscore, so the underscore is removed with the digits.
            // For example, "leak_sensor_active_0" becomes "leak_sensor_active" with sensor " 1",
            // giving "Leak Sensor 1 Triggered". Labels that do not use the sensor text simply drop
            // it, as in "drain_error_2" giving "Drain Failure".
            if (sensorId.Success) value = value.Substring(0, sensorId.Index);
            switch (value)
            {
                case "end_of_run": return "Cycle Complete";
                case "door_is_open": return "Door Open";
                case "leak": return "Leak Detected";
                case "drain_error": return "Drain Failure";
                case "fill_overflow": return "Fill Overflow";
                case "lid_lock_fail": return "Lid Lock Failure";
                case "low_water": return "Low Water";
                case "overheated": return "Overheated";
                case "motor_control_fault": return "Motor Control";
                case "filter_replacement_overdue": return "Filter Replacement Overdue";
                case "heating_element_fail": return "Heating Element";
                case "temp_sensor_failed": return "Temperature Sensor Failure";
                case "temperature_sensor_failure": return "Temperature Sensor Failure";
                case "check_pump": return "Check Pump";
                case "drain_pump_jam": return "Drain Pump Jammed";
                case "unbalanced_load_alert": return "Unbalanced Load";
                case "water_fill_failure_alert": return "Water Fill Failure";
                case "rinse_aid_reservoir_low_level": return "Rinse Aid Low";
                case "water_valve_malfunction": return "Water Valve Malfunction";
                case "sensor_pressure_failure": return "Pressure Sensor" + sensor;
                case "water_pressure_failure": return "Water Pressure Sensor" + sensor;
                case "leak_sensor_active": return "Leak Sensor" + sensor + " Triggered";
            }
            // Prefix match, so "leak_sensor_offline_3" becomes "leak_sensor_offline" after
            // stripping the id and then gives "Leak Sensor 4 Offline".
            if (value.StartsWith("leak_sensor_off")) return "Leak Sensor" + sensor + " Offline";
            // Anything unrecognised falls back to the generic word splitter, overrides included.
            return words(value);
        }

        /// <summary>
        /// The appliance's coarse type from its kind. Unknown kinds return the kind with its first character
        /// in upper case; an empty kind returns "Appliance".
        /// </summary>
        public static string typeName(string kind)
        {
            // Only the switch uses the lower-cased value. The fallback below works on the kind as
            // given.
            switch ((kind ?? string.Empty).ToLowerInvariant())
            {
                case "compact_oven": return "Oven";
                case "clothes_dryer": return "Dryer";
                case "dishwasher": return "Dishwasher";
                case "clothes_washer": return "Washer";
                case "wine_cooler": return "WineCooler";
                case "refrigerator": return "Refrigerator";
                case "top_freezer": return "Freezer";
                case "general_ac":
                case "air_conditioner":
                case "room_conditioner": return "Air Conditioner";
                // A null kind is turned into "" above, so it returns here before kind[0] could be
                // read.
                case "": return "Appliance";
            }
            // Only the first character is raised. For example, "ice_maker" gives "Ice_maker", not
            // split into words.
            return char.ToUpper(kind[0]) + kind.Substring(1);
        }

        /// <summary>Strips a known prefix, otherwise returns the part after the last '.'.</summary>
        public static string tail(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Prefixes are tried in order and the bare fallback is last, so "SMARTHQ_CYCLE_NORMAL"
            // gives "NORMAL" rather than "CYCLE_NORMAL". The comparison ignores case.
            foreach (string prefix in new string[] { "SMARTHQ_RUNSTATUS_", "SMARTHQ_RUN_STATUS_", "SMARTHQ_MODE_", "SMARTHQ_FSM_", "SMARTHQ_CYCLE_", "SMARTHQ_" })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return value.Substring(prefix.Length);
            }
            // With no '.', LastIndexOf returns -1 and the whole string is returned. For example,
            // "a.b.c" gives "c" and "idle" stays "idle".
            return value.Substring(value.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Finds a service by the tail of its key and, optionally, the tail of its domain.
        /// </summary>
        public SmartHQService find(string serviceTail, string domainTail = null)
        {
            // FirstOrDefault follows dictionary enumeration order, so when several services share
            // a tail the result is whichever is enumerated first.
            lock (this.services)
            {
                return this.services.Values.FirstOrDefault(s => s.tail(s.serviceId) == serviceTail
                                                             && (domainTail == null || s.tail(s.domainType) == domainTail));
            }
        }

        /// <summary>All services matching the tail.</summary>
        public List<SmartHQService> findAll(string serviceTail)
        {
            // Returns a new list, so callers can iterate the result after the lock is released.
            lock (this.services) { return this.services.Values.Where(s => s.tail(s.serviceId) == serviceTail).ToList(); }
        }

        /// <summary>
        /// Prefers a run-status domain service and falls back to an fsm domain one. Null means
        /// neither exists, which the status logic treats as having no run status.
        /// </summary>
        private SmartHQService runStatus
        {
            get
            {
                lock (this.services)
                {
                    return this.services.Values.FirstOrDefault(s => s.tail(s.domainType) == "cloud.smarthq.domain.run.status")
                        ?? this.services.Values.FirstOrDefault(s => s.tail(s.domainType) == "cloud.smarthq.domain.fsm");
                }
            }
        }

        /// <summary>
        /// First service whose key tail is "configure", in any domain. Its presence alone makes
        /// hasTimer true.
        /// </summary>
        private SmartHQService timerService
        {
            get
            {
                return this.find("configure");
            }
        }

        /// <summary>
        /// Mirrors the device-reported state into the generic SOLNOTECApplianceDevice view.
        /// </summary>
        internal void deviceStatus()
        {
            string st = this.geRunStatus;
            // Matching is exact and case-sensitive on the tail of the reported run status.
            switch (st)
            {
                case "active":
                case "in_progress":
                case "preheat":
                    this.status = SOLNOTECApplianceStatus.running;
                    break;
                case "paused":
                    this.status = SOLNOTECApplianceStatus.paused;
                    break;
                case "delay_start":
                case "delayed":
                    this.status = SOLNOTECApplianceStatus.delayed;
                    break;
                case "end_of_run":
                case "finished":
                    this.status = SOLNOTECApplianceStatus.finished;
                    break;
                case "standby":
                case "idle":
                    this.status = SOLNOTECApplianceStatus.idle;
                    break;
                case "stopped":
                case "off":
                    this.status = SOLNOTECApplianceStatus.off;
                    break;
                // No run-status service at all counts as idle. A service that reports no status
                // text counts as unknown.
                case "":
                    this.status = this.hasRunStatus ? SOLNOTECApplianceStatus.unknown : SOLNOTECApplianceStatus.idle;
                    break;
                default:
                    // Any value beginning "remote_start" is treated as running. All other unlisted
                    // values are unknown.
                    this.status = st.StartsWith("remote_start") ? SOLNOTECApplianceStatus.running : SOLNOTECApplianceStatus.unknown;
                    break;
            }
            // Set after the switch, so offline always wins over the reported state.
            if (!this.isAvailable) this.status = SOLNOTECApplianceStatus.offline;

            // Blank while offline or when nothing is reported. Otherwise it is the same value
            // passed through words.
            this.statusText = st.Length > 0 && this.isAvailable ? SmartHQAppliance.words(st) : string.Empty;

            SmartHQService run = this.runStatus;
            // The flag only checks that the key exists, while the text goes through tail and
            // words. A cycle of "none" therefore leaves hasCycle true with an empty cycle label.
            this.hasCycle = run?.state["cycle"] != null;
            this.cycle = SmartHQAppliance.words(this.geCycle);
            this.hasStage = run?.state["subCycle"] != null;
            this.stage = SmartHQAppliance.words(this.geSubCycle);

            // True when a configure service exists, even if it has no endTime. It is also true
            // when the run status has a numeric remainingTime.
            this.hasTimer = (this.timerService != null) || (run != null ? run.number("remainingTime").HasValue : false);
            this.secondsRemaining = this.countdown();

            List<SmartHQService> all;
            // Snapshot taken under the lock so the later LINQ queries run without holding it.
            lock (this.services) { all = this.services.Values.ToList(); }
            SmartHQService door = this.find("securejets");
            SmartHQService access = all.FirstOrDefault(s => s.tail(s.domainType) == "cloud.smarthq.domain.securejets" || s.find("StatusLed") != null);
            this.hasDoor = door != null || access != null;
            // When neither a door service nor an access service is found, isDoorOpen keeps its
            // previous value.
            if (door != null)
                this.isDoorOpen = door.state.Properties().Any(p => p.Name != "override");
            else if (access != null)
            {
                JToken secured = access.state["secured"];
                // Only a JSON boolean true counts as secured. Missing, null or string values count
                // as false.
                bool securedRaw = secured != null && secured.Type == JTokenType.Boolean && secured.Value<bool>();
                // The meaning is inverted by domain: in an access.secure domain, secured=true
                // gives closed, while in any other matching domain secured=true gives open.
                this.isDoorOpen = access.domainType.IndexOf("access.secure", StringComparison.OrdinalIgnoreCase) >= 0
                    ? !securedRaw
                    : securedRaw;
            }

            // Either a start command service or a choice resource whose id ends in the Start
            // choice path enables start. The stop line below follows the same rule.
            this.hasStart = find("end.run", "run.start") != null || all.Any(s => s.serviceId.EndsWith(":./cloud.smarthq.end.run/end.run/.choice/Start"));
            this.hasStop = find("end.run", "run.stop") != null || all.Any(s => s.serviceId.EndsWith(":./cloud.smarthq.end.run/end.run/.choice/Stop"));

            // Blank labels are dropped and duplicates removed ignoring case. For example,
            // "temp_sensor_failed" and "temperature_sensor_failure" both map to "Temperature
            // Sensor Failure" and leave one entry.
            this.alerts = this.alertTypes
                                      .Select(SmartHQAppliance.alertWords)
                                      .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // With no services, DefaultIfEmpty yields MinValue and lastSeen is left unchanged.
            DateTime newest = all.Select(s => s.lastStateTime).DefaultIfEmpty(DateTime.MinValue).Max();
            if (newest > DateTime.MinValue) this.lastSeen = newest.ToLocalTime();
        }

        /// <summary>
        /// Seconds left: the timer service's end time when it has one, otherwise the run status' remaining
        /// time; units come from the matching configuration value (minutes when not given for the remaining time).
        /// </summary>
        private int countdown()
        {
            SmartHQService configure = this.timerService;
            if (configure != null)
            {
                int? endTime = configure.number("endTime");
                if (endTime.HasValue)
                {
                    string unit = (string)configure.config["endTimeUnit"] ?? string.Empty;
                    // Unit is matched by suffix. For example, endTime 5 with a unit ending
                    // "Minutes" gives 300 seconds.
                    if (unit.EndsWith("Minutes")) return endTime.Value * 60;
                    if (unit.EndsWith("Hours")) return endTime.Value * 3600;
                    // No unit or an unrecognised one is taken as seconds already.
                    return endTime.Value;
                }
            }
            SmartHQService run = this.runStatus;
            int? remaining = run != null ? run.number("remainingTime") : null;
            // Neither a timer end time nor a remaining time gives 0 seconds.
            if (!remaining.HasValue) return 0;
            string remainingUnit = (string)run.config["remainingTimeUnit"] ?? string.Empty;
            if (remainingUnit.EndsWith("Seconds")) return remaining.Value;
            if (remainingUnit.EndsWith("Hours")) return remaining.Value * 3600;
            // Remaining time defaults to minutes, so 12 with no unit gives 720 seconds. This is
            // unlike endTime above, which defaults to seconds.
            return remaining.Value * 60;
        }

        /// <summary>
        /// Takes a full appliance entity: identity, names, hardware info, availability, alert types and services,
        /// then rebuilds the derived fields. Returns whether something changed.
        /// </summary>
        internal bool ack(JToken data)
        {
            // Logged before the null check, so a null entity still produces the log line.
            this.onConsole?.Invoke("[TCP][SmartHQ] appliance ack " + this.ID);

            if (data == null) return false;

            bool changed = false;

            // Each field keeps its earlier value when the entity omits it. Changes to id, type,
            // model, serial or firmware do not set changed.
            this.ID = (string)data["id"] ?? this.ID;
            this.deviceType = (string)data["type"] ?? this.deviceType;
            this.gatewayId = (string)data["gatewayId"] ?? this.gatewayId;

            string given = (string)data["label"] ?? (string)data["gatewayNickName"];
            // label is preferred over gatewayNickName. Only a real name change counts as changed.
            if (!string.IsNullOrEmpty(given) && given != this.Name) { this.Name = given; changed = true; }
            // Without any given name, the kind is used with its first letter raised, so
            // "dishwasher" gives "Dishwasher".
            if (string.IsNullOrEmpty(this.Name)) this.Name = char.ToUpper(this.kind.FirstOrDefault()).ToString() + (this.kind.Length > 1 ? this.kind.Substring(1) : string.Empty);

            this.Model = (string)data["model"] ?? this.Model;
            this.SerialNumber = (string)data["serialNo"] ?? this.SerialNumber;
            this.FirmwareVersion = (string)data["firmwareVersion"] ?? this.FirmwareVersion;
            this.MAC = (string)data["macAddress"] ?? this.MAC;
            this.Manufacturer = (string)data["manufacturer"] ?? (string)data["thingManufacturer"] ?? this.Manufacturer;

            string available = (string)data["available"];
            // A flip in availability counts as a change. ackAvailable already recomputes the
            // derived fields once at this point.
            if (available != null) changed |= this.ackAvailable(available);

            JArray types = data["alert.types"] as JArray;
            // A present array replaces the list wholesale, so an empty array clears the alerts and
            // a missing one keeps them.
            if (types != null) this.alertTypes = types.Select(t => (string)t).ToList();

            JArray services = data["resources"] as JArray;
            if (services != null)
            {
                lock (this.services)
                {
                    foreach (JToken service in services)
                    {
                        string key = (string)service["key"] ?? string.Empty;
                        // Entries without a key are skipped.
                        if (key.Length == 0) continue;
                        // Services are added or updated but never removed, so a service missing
                        // from a later entity keeps its old state.
                        if (!this.services.TryGetValue(key, out SmartHQService stored)) this.services[key] = stored = new SmartHQService();
                        changed |= stored.update(service);
                    }
                }
            }

            // Recomputed after deviceType may have changed above, before the derived fields are
            // rebuilt.
            this.applianceType = SmartHQAppliance.typeName(this.kind);
            this.deviceStatus();
            // Only reached with a non-null entity.
            this.isInitialized = true;
            return changed;
        }

        /// <summary>
        /// Takes one service entity, adding the service when it is new, and rebuilds the derived fields.
        /// </summary>
        internal bool ackService(JToken data)
        {
            // Null data or a missing key returns false without recomputing any derived field.
            string key = (string)(data != null ? data["key"] : null) ?? string.Empty;
            if (key.Length == 0) return false;
            SmartHQService stored;
            lock (this.services)
            {
                if (!this.services.TryGetValue(key, out stored)) this.services[key] = stored = new SmartHQService();
            }
            // The service's update runs outside the map lock. Only the lookup-or-add step is under
            // the lock.
            bool changed = stored.update(data);
            // Derived fields are rebuilt even when the update reports no change.
            this.deviceStatus();
            return changed;
        }

        /// <summary>
        /// Takes the availability value ("online" or otherwise). Returns whether the cached availability flipped.
        /// </summary>
        internal bool ackAvailable(string value)
        {
            // Any value other than "online" (ignoring case) counts as offline, for example
            // "OFFLINE" or "".
            bool available = value.Equals("online", StringComparison.OrdinalIgnoreCase);
            // An unchanged availability returns early and does not rebuild the derived fields.
            if (available == this.isAvailable) return false;
            this.isAvailable = available;
            this.deviceStatus();
            return true;
        }

        public override string ToString()
        {
            // One-line summary of identity, availability, status, cycle/stage and countdown in
            // seconds. For example: "smartHQ:Washer[clothes_washer M1 42]=online/running:In
            // Progress Normal/Rinse countdown:300s".
            return string.Format("smartHQ:{0}[{1} {2} {3}]={4}/{5}:{6} {7}/{8} countdown:{9}s",
            this.Name, this.kind, this.Model, this.ID, this.isAvailable ? "online" : "offline", this.status, this.statusText,
            this.cycle, this.stage, this.secondsRemaining);
        }
    }
}
