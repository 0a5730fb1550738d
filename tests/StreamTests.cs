/*
 * Drives the live stream from the local cloud: pushed events change appliances, dropped or stopped
 * connections are reopened or take appliances offline, expired tokens are refreshed and Dispose
 * ends the stream. Each test starts linked with exactly one register message received, so a later
 * register count above one shows a reopening. Events are built by push and sent through
 * cloud.Push, and results are read through the client's callbacks and Devices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The live stream through the cloud stand-in: events, reopening, offline and token refresh.</summary>
    public class StreamTests : CloudTest
    {
        /// <summary>
        /// Waiting for the first register gives pushed events an open stream before any test sends
        /// one.
        /// </summary>
        public StreamTests()
        {
            Assert.True(smartHQ.Link(user, password));
            waitFor(() => registers == 1);
        }

        /// <summary>
        /// Counts register messages the server received from the client; each opening of the stream
        /// adds one, read under the lock that guards the list.
        /// </summary>
        private int registers { get { lock (cloud.received) return cloud.received.Count(m => (string)m["resource"] == "register"); } }

        /// <summary>
        /// Adds resource and id to the given fields in place and sends the object as one stream
        /// message.
        /// </summary>
        private void push(string resource, string id, JObject fields)
        {
            fields["resource"] = resource;
            fields["id"] = id;
            cloud.Push(fields);
        }

        [Fact]
        public void propertiesChangedUpdatesTheAppliance()
        {
            // A paused run status with a remainingTime of 20 and no unit must give status paused
            // and 20 × 60 = 1200 seconds.
            push("propertiesChanged", "dishwasher1", new JObject()
            {
                ["key"] = "dishwasher1.runstatus",
                ["state"] = new JObject() { ["runStatus"] = "cloud.smarthq.type.runstatus.paused", ["remainingTime"] = 20 }
            });

            // The update callback marks the event as handled; the checks below rely on it firing
            // after the change is applied.
            waitFor(() => updates.Contains(device("dishwasher1")));
            Assert.Equal(SOLNOTECApplianceStatus.paused, device("dishwasher1").status);
            Assert.Equal(20 * 60, device("dishwasher1").secondsRemaining);
        }

        [Fact]
        public void dataModelUpdatedFlipsAvailability()
        {
            SmartHQAppliance dishwasher = device("dishwasher1");
            // "offline" makes the appliance unavailable with status offline and empty text;
            // "online" restores it, and its status reads running again.
            push("dataModelUpdated", "dishwasher1", new JObject() { ["namespaces"] = "offline" });
            waitFor(() => !dishwasher.isAvailable && updates.Count == 1);
            Assert.Equal((SOLNOTECApplianceStatus.offline, ""), (dishwasher.status, dishwasher.statusText));

            push("dataModelUpdated", "dishwasher1", new JObject() { ["namespaces"] = "online" });
            waitFor(() => dishwasher.isAvailable && updates.Count == 2);
            Assert.Equal(SOLNOTECApplianceStatus.running, dishwasher.status);
        }

        [Fact]
        public void alertsSelectedRaisesTheAlert()
        {
            var alerts = new List<string>();
            smartHQ.onAlert = (device, alert) => { lock (alerts) alerts.Add(device.ID + ": " + alert); };

            // Alert index 1 is shown as Sensor 2; an empty alerts array still raises onAlert and
            // records the last alert type, label and time.
            push("alertsSelected", "washer1", new JObject() { ["alertType"] = "leak_sensor_active_1", ["alerts"] = new JArray() });

            waitFor(() => alerts.Count == 1);
            SmartHQAppliance washer = device("washer1");
            Assert.Equal("washer1: Leak Sensor 2 Triggered", alerts[0]);
            Assert.Equal(("leak_sensor_active_1", "Leak Sensor 2 Triggered"), (washer.lastAlertType, washer.lastAlert));
            Assert.NotEqual(default, washer.lastAlertTime);
            Assert.Contains(washer, updates);
        }

        [Fact]
        public void messagesRemoveOrReloadAnAppliance()
        {
            var removed = new List<SmartHQAppliance>();
            var added = new List<SOLNOTECApplianceDevice>();
            smartHQ.onRemove = device => { lock (removed) removed.Add(device); };
            smartHQ.onAdd = device => { lock (added) added.Add(device); };

            // deviceRemoved drops fridge1 from Devices and raises onRemove.
            push("message", "fridge1", new JObject() { ["opCode"] = "deviceRemoved" });
            waitFor(() => removed.Count == 1);
            Assert.False(smartHQ.Devices.ContainsKey("fridge1"));

            // The oven is a clone of the first appliance with a new id, type and label, added to
            // the server's list so the deviceAdded reload finds it.
            var oven = (JObject)cloud.appliances[0].DeepClone();
            oven["id"] = "oven1";
            oven["type"] = "cloud.smarthq.device.compact_oven";
            oven["label"] = "Wall Oven";
            cloud.appliances.Add(oven);
            push("message", "oven1", new JObject() { ["opCode"] = "deviceAdded" });

            waitFor(() => added.Count == 1);
            // compact_oven maps to the type name "Oven", and no further removal is reported.
            Assert.Equal(("oven1", "Oven", "Wall Oven"), (added[0].ID, added[0].applianceType, added[0].Name));
            Assert.Single(removed);
        }

        [Fact]
        public void droppedStreamReloadsAndReopens()
        {
            // Dropping the sockets ends the stream; loads holds the device-list count at that
            // moment.
            cloud.DropSockets();
            waitFor(() => !smartHQ.isStreaming);
            int loads = count(cDeviceList);

            // The reopening must come within cReopenSeconds plus five seconds, register once more
            // and reload the device list.
            waitFor(() => registers == 2 && smartHQ.isStreaming, SOLNOTECSmartHQ.cReopenSeconds + 5);
            Assert.True(count(cDeviceList) > loads);
        }

        [Fact]
        public void stoppedCloudTakesEveryApplianceOffline()
        {
            // With the server stopped, every appliance turns unavailable, giving three updates,
            // one per appliance, and isOnline turns false.
            cloud.Stop();

            waitFor(() => smartHQ.Devices.Values.All(d => !d.isAvailable), SOLNOTECSmartHQ.cReopenSeconds + 5);
            Assert.Equal(3, updates.Count);
            Assert.False(smartHQ.isOnline);
        }

        [Fact]
        public void expiredTokenIsRefreshedAndTheCallRetried()
        {
            // The server now refuses current tokens, so the first Raw call is refused, the client
            // refreshes and the call is repeated.
            cloud.ExpireTokens();

            Assert.Contains("Kitchen Dishwasher", smartHQ.Raw("OnDemand_Whirlpool/v1/appliances/dishwasher1"));
            // one token request and one load at the link, then the refresh, the refused call and its retry
            Assert.Equal(2, count("POST /oauth/token"));
            Assert.Equal(3, count("GET /v2/OnDemand_Whirlpool/v1/appliances/dishwasher1"));
        }

        [Fact]
        public void disposeEndsTheStreamForGood()
        {
            // Dispose unlinks and closes the stream; sleeping past cReopenSeconds shows no
            // reopening adds a second register.
            smartHQ.Dispose();

            Assert.False(smartHQ.isLinked);
            Assert.False(smartHQ.isStreaming);
            Thread.Sleep((SOLNOTECSmartHQ.cReopenSeconds + 1) * 1000);
            Assert.Equal(1, registers);
        }
    }
}
