/*
 * Tests driver kit pieces that need no cloud: a debug switch that turns logging on while a flag
 * file exists, the home version reader outside a control system, and a list interlock that keeps
 * the last mode chosen. Console output is captured so the tests can check what Log printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The diagnostics switch, the firmware version and the interlocked button list.</summary>
    public class DriverKitTests
    {
        /// <summary>
        /// Empty owner, enough to construct the interlock.
        /// </summary>
        private class Owner : ICPLLCOwner { }

        /// <summary>Runs the action with the console captured, and gives what it printed.</summary>
        private static string printed(Action action)
        {
            // Restoring the saved writer in finally keeps later tests printing to the real console
            // even when the action throws.
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try { action(); }
            finally { Console.SetOut(console); }
            return captured.ToString();
        }

        [Fact]
        public void debugSwitchFollowsTheFlagFileUntilDisposed()
        {
            // The flag file is named after the assembly inside SOLNOTECIniFiles.DIRECTORY;
            // deleting it first makes the switch start off whatever an earlier run left behind.
            string flag = Path.Combine(SOLNOTECIniFiles.DIRECTORY, typeof(SOLNOTECDebugSwitch).Assembly.GetName().Name);
            File.Delete(flag);
            var changes = new List<bool>();
            // The last argument is the starting state; the quoted prefix is put in front of each
            // logged line, as the "SmartHQ while on" check shows.
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "SmartHQ ", false);
            debug.onChanged = on => { lock (changes) changes.Add(on); };

            string output = printed(() =>
            {
                debug.Start();
                debug.Log("before");

                // Creating the flag must raise onChanged(true) within ten seconds; only then is
                // logging expected to print.
                File.WriteAllText(flag, string.Empty);
                CloudTest.waitFor(() => changes.Count == 1);
                Assert.True(debug.isOn);
                debug.Log("while on");

                File.Delete(flag);
                CloudTest.waitFor(() => changes.Count == 2);
                Assert.False(debug.isOn);

                // After Dispose the file is no longer followed and "after" must not print;
                // "before" was not printed because the switch was still off.
                debug.Dispose();
                debug.Log("after");
            });

            Assert.Equal(new[] { true, false }, changes);
            Assert.Contains("SmartHQ while on", output);
            Assert.DoesNotContain("before", output);
            Assert.DoesNotContain("after", output);
        }

        [Fact]
        public void debugSwitchOnAtStart()
        {
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "SmartHQ ", true);

            Assert.True(debug.isOn);
            Assert.Contains("SmartHQ at start", printed(() => debug.Log("at start")));
            debug.Dispose();
        }

        [Fact]
        public void homeVersionIsUnknownWithoutControlSystem()
        {
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            // With no version known, atLeast returns its third argument: true here, false when it
            // is left out.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 7, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 7));
        }

        [Fact]
        public void interlockKeepsTheLastSelectedMode()
        {
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice() { Name = "Washer", coverType = "modes" }, "mode");
            Assert.Equal(string.Empty, list.Current);

            // Two modes in a row leave only the second as Current.
            list.setMode("eco");
            list.setMode("quick");
            Assert.Equal("quick", list.Current);
        }
    }
}
