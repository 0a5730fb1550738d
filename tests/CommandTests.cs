/*
 * Exercises the appliance commands of SOLNOTECSmartHQ against the local SmartHQCloud server that
 * CloudTest starts. Each test begins linked and streaming, so commands are posted and their state
 * changes come back on the stream. Results are checked two ways: by reading the server's own
 * appliance records, where a changed lastStateTime marks a command it took, and by counting the
 * "POST /v2/data" lines in its request log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Commands to appliances and Raw through the cloud stand-in.</summary>
    public class CommandTests : CloudTest
    {
        /// <summary>
        /// The request line the server logs for each posted command; counting it tells how many
        /// commands actually left the client.
        /// </summary>
        private const string cPostData = "POST /v2/data";

        /// <summary>
        /// Linking and waiting for the stream first means Devices is loaded and updates flow before
        /// any test sends a command.
        /// </summary>
        public CommandTests()
        {
            Assert.True(smartHQ.Link(user, password));
            waitFor(() => smartHQ.isStreaming);
        }

        /// <summary>
        /// Indexing throws KeyNotFoundException if the device or service key is absent, which fails
        /// the test at once.
        /// </summary>
        private SmartHQService service(string deviceId, string key) => device(deviceId).services[key];

        /// <summary>Whether the stand-in took a command for this service during the action.</summary>
        private bool commands(string deviceId, string key, Action action)
        {
            // Reads the server's resource record, not the client's copy, so the result reflects
            // what the server received; First throws if the appliance or key is unknown.
            JToken service = cloud.appliances.First(a => (string)a["id"] == deviceId)["resources"].First(s => (string)s["key"] == key);
            string before = (string)service["lastStateTime"];
            action();
            // Equal timestamp strings mean the server recorded no command for this key during the
            // action.
            return (string)service["lastStateTime"] != before;
        }

        [Fact]
        public void valueCommandsReachTheServiceState()
        {
            Assert.True(smartHQ.toggle(device("fridge1"), service("fridge1", "fridge1.icemaker"), false));
            Assert.True(smartHQ.setTemperature(device("fridge1"), service("fridge1", "fridge1.setpoint"), 35.5));
            Assert.True(smartHQ.setMode(device("washer1"), service("washer1", "washer1.temperature"), "cloud.smarthq.type.washtemp.cold"));
            Assert.True(smartHQ.setInteger(device("dishwasher1"), service("dishwasher1", "dishwasher1.delay"), 4));

            // Only the last command sent is waited on; the other three checks follow without their
            // own wait.
            waitFor(() => (string)service("dishwasher1", "dishwasher1.delay").state["integerData"] == "4");
            Assert.False((bool)service("fridge1", "fridge1.icemaker").state["boolean"]);
            Assert.Equal(35.5, (double)service("fridge1", "fridge1.setpoint").state["fahrenheit"]);
            Assert.Equal("cloud.smarthq.type.washtemp.cold", service("washer1", "washer1.temperature").text("switchString"));
        }

        [Fact]
        public void startAndStopUseTheRunServiceElseTheCyclicOne()
        {
            var responses = new List<string>();
            // Keeps only console lines ending in " success" and stores the text after the first ":
            // ", so responses holds the command name and its result.
            smartHQ.onConsole = line => { if (line.EndsWith(" success")) lock (responses) responses.Add(line.Substring(line.IndexOf(": ") + 2)); };

            // The expected order below shows dishwasher1 starting and stopping through
            // triggerAlerts on its run services, while washer1 goes through cyclicStart and
            // cyclicStop.
            Assert.True(commands("dishwasher1", "dishwasher1.start/end.run", () => Assert.True(smartHQ.start(device("dishwasher1")))));
            Assert.True(commands("dishwasher1", "dishwasher1.stop/end.run", () => Assert.True(smartHQ.stop(device("dishwasher1")))));
            device("washer1").setStart();
            device("washer1").setStop();

            // The washer calls return nothing to assert on, so the test waits for all four
            // responses before checking their order.
            waitFor(() => responses.Count == 4);
            Assert.Equal(new[] { "triggerAlerts success", "triggerAlerts success", "cyclicStart success", "cyclicStop success" }, responses);
            Assert.False(smartHQ.start(device("fridge1")));
            // Leaving only cyclicCommand on the washer's service makes start and stop refused; the
            // final count of 4 shows neither refusal posted anything.
            device("washer1").services.Values.First(s => s.supports("cyclicCommand")).supportedCommands.RemoveAll(c => c != "cyclicCommand");
            Assert.False(smartHQ.start(device("washer1")));
            Assert.False(smartHQ.stop(device("washer1")));
            Assert.Equal(4, count(cPostData));
        }

        [Fact]
        public void unlistedCommandIsRefusedWithoutPosting()
        {
            // The icemaker service lists no mode command, so setMode returns false, reports a
            // "does not support" error and posts nothing.
            Assert.False(smartHQ.setMode(device("fridge1"), service("fridge1", "fridge1.icemaker"), "on"));

            Assert.Contains(errors, e => e.Contains("does not support"));
            Assert.Equal(0, count(cPostData));
        }

        [Fact]
        public void rawAnswersTheCloudTextOrEmpty()
        {
            Assert.Equal("Kitchen Refrigerator", (string)JObject.Parse(smartHQ.Raw("OnDemand_Whirlpool/v1/appliances/fridge1"))["label"]);
            // An unknown appliance id gives an empty string rather than an exception.
            Assert.Equal(string.Empty, smartHQ.Raw("OnDemand_Whirlpool/v1/appliances/nowhere"));
        }
    }
}
