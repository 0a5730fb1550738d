using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while a file of its name exists in a directory.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string path;
        private bool lastSet;
        private SOLNOTECTimer timer;

        public SOLNOTECFileFlag(string directory, string name)
        {
            path = Path.Combine(directory, name);
        }

        /// <summary>True while the flag file exists.</summary>
        public bool isSet => File.Exists(path);

        /// <summary>Report a set flag at once, then check each second and report each change.</summary>
        public void Start()
        {
            lastSet = isSet;
            if (lastSet)
                onChanged?.Invoke(true);
            timer = new SOLNOTECTimer(check, 1, true, false);
        }

        private void check()
        {
            try
            {
                bool set = isSet;
                if (set == lastSet)
                    return;
                lastSet = set;
                onChanged?.Invoke(set);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.check: " + path, e);
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
        }
    }
}
