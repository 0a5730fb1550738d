using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back after a number of seconds, once or repeatedly, until disposed.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        /// <param name="callback">called on a pool thread</param>
        /// <param name="seconds">delay, and the period when repeating</param>
        /// <param name="repeat">call back every period</param>
        /// <param name="atStart">make the first call at once</param>
        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool atStart)
        {
            int period = seconds * 1000;
            timer = new Timer(_ => callback(), null, atStart ? 0 : period, repeat ? period : Timeout.Infinite);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
