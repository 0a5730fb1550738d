/*
 * Reads the control system's firmware version by sending a console command and parsing the reply,
 * caching the result in static fields for the life of the program. version and atLeast each take
 * the shared lock and call versionFetch, which does nothing once a version is known and stops
 * trying after three failed attempts. versionMatch tries two literal prefixes in order against the
 * reply.
 */
using System;
using Crestron.SimplSharp;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    #region SOLNOTECHomeVersion - parse the control system firmware version
    /// <summary>
    /// Accesses control system core version from console command operating system
    /// </summary>
    /// <remarks>Parses the console response for the version number. See versionMatch.</remarks>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>                          onConsole;
        public static Action<string,Exception>                onException;

        /// <summary>
        /// Serializes versionFetch with the reads of the cached fields.
        /// </summary>
        private static readonly object _LOCK_                 = new object();

        public static string version()
        {
            onConsole?.Invoke(hfLicense.gs.se(11576));
            lock(_LOCK_) {
                versionFetch();
                return _VersionHome;
            }
        }

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format(hfLicense.gs.se(11630), major, minor));
            lock(_LOCK_) {
                versionFetch();
                // With no version known, the caller's unknown default is returned; otherwise major
                // is compared, then minor, so at version 2.8 atLeast(2, 7) is true and atLeast(3,
                // 0) is false.
                if (_VersionHome == string.Empty) return unknown;
                return _VersionMajorRev > major || (_VersionMajorRev == major && _VersionMinorRev >= minor);
            }
        }
        
        private static string         _VersionHome          = string.Empty;
        private static int            _VersionMajorRev      = 0;
        private static int            _VersionMinorRev      = 0;
        /// <summary>
        /// Counts attempts across all callers; after three failures, every later call returns
        /// without sending the command.
        /// </summary>
        private static int            _attempts             = 0;
        private static void versionFetch()
        {
            if (_VersionHome != string.Empty) return;
            if (_attempts >= 3) return;
            _attempts++;
            onConsole?.Invoke(string.Format(hfLicense.gs.se(11752), _attempts));
            try
            {
                string contents    = string.Empty;
                bool retValue      = CrestronConsole.SendControlSystemCommand(hfLicense.gs.se(11792), ref contents);
                var  match         = versionMatch(contents);
                onConsole?.Invoke(string.Format(hfLicense.gs.se(11807), retValue, match.Success));
                if (!match.Success) return;
                _VersionMajorRev   = int.Parse(match.Groups[2].Value);
                _VersionMinorRev   = int.Parse(match.Groups[3].Value);
                // Set last, so an exception from int.Parse leaves it empty and the version counts
                // as unknown even if the major number was stored.
                _VersionHome       = match.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke(hfLicense.gs.se(11852), e);
            }
        }

        private static Match versionMatch(string contents)
        {
            onConsole?.Invoke(hfLicense.gs.se(11880));
             
            Match match        = Match.Empty;
            foreach(var pattern in new string[]{
                hfLicense.gs.se(11911),
                hfLicense.gs.se(11920)})  {
                    // Each prefix is escaped to match literally and followed by the same suffix
                    // pattern, whose groups give the full text, the major and the minor number; if
                    // neither prefix matches, Match.Empty is returned with Success false.
                    match          = Regex.Match(contents ?? string.Empty,Regex.Escape(pattern)+hfLicense.gs.se(11948));
                    if (match.Success) break;
                }
            
            return match;
        }
    }
    #endregion SOLNOTECHomeVersion - parse the control system firmware version
}
