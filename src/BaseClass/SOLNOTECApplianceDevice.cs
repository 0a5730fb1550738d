/*
 * Defines the cloud-independent record of one appliance: an enum of coarse states, and an abstract
 * class whose public, settable properties hold identity, status, capability flags and alerts,
 * beside console and exception handlers. Concrete drivers fill these properties and implement
 * setStart and setStop. The class itself never checks hasStart or hasStop before those calls.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>Coarse state of an appliance.</summary>
    public enum SOLNOTECApplianceStatus { unknown, offline, off, idle, running, paused, delayed, finished }

    /// <summary>
    /// The generic view of one appliance, whatever cloud it comes from.
    /// </summary>
    public abstract class SOLNOTECApplianceDevice
    {
        /// <summary>Feedback handler(s)</summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Every text property starts as string.Empty rather than null, so reading one before a
        /// driver fills it gives empty text.
        /// </summary>
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;

        public string applianceType { get; set; } = string.Empty;
        /// <summary>
        /// With no initializer, status starts as unknown, the enum's first member.
        /// </summary>
        public SOLNOTECApplianceStatus status { get; set; }
        public string statusText { get; set; } = string.Empty;
        public string cycle { get; set; } = string.Empty;
        public string stage { get; set; } = string.Empty;

        /// <summary>
        /// All these flags start false until a driver sets them.
        /// </summary>
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }
        public bool hasCycle { get; set; }
        public bool hasStage { get; set; }
        public bool hasTimer { get; set; }
        public bool hasDoor { get; set; }
        public bool isDoorOpen { get; set; }
        public bool hasStart { get; set; }
        public bool hasStop { get; set; }

        /// <summary>Seconds left in the running cycle.</summary>
        public int secondsRemaining { get; set; }

        /// <summary>Labels of the active alerts.</summary>
        public List<string> alerts { get; set; } = new List<string>();
        public string lastAlert { get; set; } = string.Empty;
        /// <summary>
        /// Both times stay DateTime.MinValue until a driver sets them.
        /// </summary>
        public DateTime lastAlertTime { get; set; }
        public DateTime lastSeen { get; set; }

        /// <summary>Start the appliance's cycle.</summary>
        public abstract void setStart();

        /// <summary>Stop the appliance's cycle.</summary>
        public abstract void setStop();
    }
}
