/*
 * Turns diagnostic logging on when the program starts with it requested or when either of two flag
 * files in the program directory is set, and tells listeners about each change. The constructor
 * takes the starting state; Start reads the assembly's name and version, then creates and starts
 * both file flags. Every flag change reruns evaluate, which recomputes the state, prints it to the
 * console and starts the logger when switching on. Dispose stops both flags and the logger.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    #region SOLNOTECDebugSwitch - file flags that turn deeper diagnostics on or off at runtime
    /// <summary>
    /// Standard debug switch handler and console enabler
    /// </summary>
    /// <remarks>Watches two file flags in the program directory and turns diagnostics on while the start option or either flag is set. The first flag's name comes from the driver name. See also SOLNOTECFileFlag.</remarks>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool>                   onChanged;
        public Action<string,Exception>       onException;
        public Action<string>                 onConsole;
        
        /// <summary>
        /// Default text kept when no driver version can be read; it also appears in the console
        /// lines.
        /// </summary>
        private string                        _DriverVersion      = hfLicense.gs.se(67);
        public  string                        driverVersion       { get => _DriverVersion; private set => _DriverVersion = value; }
        private SOLNOTECLogger                   _Logger             = new SOLNOTECLogger();
        public  SOLNOTECLogger                   Logger              { get => _Logger; private set => _Logger = value; }
        private bool                          _IsOn               = false;
        public  bool                          isOn                { get => _IsOn; private set => _IsOn = value; }

        private Assembly                      assembly;
        private string                        module;
        /// <summary>
        /// When true, evaluate always finds the switch active, so neither flag can turn it off.
        /// </summary>
        private bool                          atStart;
        private SOLNOTECFileFlag?                onSwitch            = null, offSwitch = null;
        
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly      = assembly;
            this.module        = module;
            this.atStart       = atStart;
            // The constructor sets the state directly, without printing or raising onChanged.
            this.isOn          = atStart; 
            if(isOn) logAndDisplay();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles:Dispose()");

            onSwitch?.Dispose();
            offSwitch?.Dispose();
            Logger?.Stop();
        }
        
        public void Start()
        {
            // The assembly's simple name is the file name that onSwitch watches.
            var name           = assembly.GetName().Name;
            driverVersion      = SOLNOTECLicenseFiles.driverVersion(assembly);
            if (driverVersion == string.Empty) driverVersion = hfLicense.gs.se(67);  // no version found
            onConsole?.Invoke("SOLNOTECDebugSwitch:"+name);
            if (atStart) CrestronConsole.PrintLine(module + hfLicense.gs.se(273) + driverVersion + hfLicense.gs.se(265));
            onSwitch           = new SOLNOTECFileFlag(SOLNOTECIniFiles.DIRECTORY, name);
            offSwitch          = new SOLNOTECFileFlag(SOLNOTECIniFiles.DIRECTORY, hfLicense.gs.se(325));
            // Both flags share the same handlers, so a change to either one runs a full evaluate.
            foreach (var flag in new[] { onSwitch, offSwitch })
            {
                flag.onException        = flagException;
                flag.onChanged          = flagChanged;
                flag.Start();
            }
        }
        
        public void Log(string message)
        {
            Logger.Log(message);
        }
        
        private void evaluate()
        {
            onConsole?.Invoke(hfLicense.gs.se(222));

            var active         = atStart || (onSwitch?.isSet ?? false)
                || (offSwitch?.isSet ?? false);
            // Returning on no change means repeated flag notifications neither print nor raise
            // onChanged.
            if(active == isOn) return;                              // <- quit, no change
            CrestronConsole.PrintLine(module   + hfLicense.gs.se(273) + driverVersion + hfLicense.gs.se(166)+ (active ? hfLicense.gs.se(323) : hfLicense.gs.se(324)));
            isOn               = active;                            // <- store val
            // The logger is started each time the switch turns on; turning off only updates isOn
            // and notifies listeners.
            if(isOn) logAndDisplay();                               // <- start logging
            onChanged?.Invoke(active);
        }
        private void logAndDisplay()
        {
            Logger.Start();
            // Gives the logger the console printer below as its display callback only if none is
            // set, so an existing one is kept.
            if (Logger.displayMessage == null) Logger.displayMessage = logAndDisplay;
        }
        private void flagException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }
        private void flagChanged(bool arg)
        {
            evaluate();
        }

        private void logAndDisplay(string value)
        {
            CrestronConsole.PrintLine(module + hfLicense.gs.se(273)+value);
        }
    }
    #endregion SOLNOTECDebugSwitch - file flags that turn deeper diagnostics on or off at runtime

}
