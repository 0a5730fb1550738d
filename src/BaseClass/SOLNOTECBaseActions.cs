using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Feedback handlers and link state shared by the cloud drivers.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>Feedback handler(s)</summary>
        public Action<string> onConsole, onError;
        public Action<string, Exception> onException;
        public Action onBegin, onEnd, onInvalidLogin;
        public Action<SOLNOTECApplianceDevice> onAdd, onUpdate;

        /// <summary>True once the driver has linked to its service.</summary>
        public bool isLinked { get; protected set; }

        /// <summary>True while the service answers.</summary>
        public bool isOnline { get; protected set; }

        /// <summary>Release used system resources.</summary>
        public virtual void Dispose()
        {
            isLinked = false;
        }
    }
}
