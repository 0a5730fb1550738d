/*
 * Covers Link, the sign-in against the local cloud, and what it loads: the token callback, the
 * paged device list, the appliance set in Devices and the fields each SmartHQAppliance reads from
 * its entity. Requests are counted by their logged method and path, so the counts show which steps
 * a link repeated or skipped.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Sign-in and appliance loading through the cloud stand-in.</summary>
    public class LinkTests : CloudTest
    {
        /// <summary>
        /// Logged once for each pass through the login pages; a link that reuses a token leaves it
        /// unchanged.
        /// </summary>
        private const string cAuthorize = "GET /oauth2/authorize";

        [Fact]
        public void linkSignsInLoadsEveryPageAndStreams()
        {
            var tokens = new List<string>();
            var added = new List<SOLNOTECApplianceDevice>();
            smartHQ.onToken = tokens.Add;
            smartHQ.onAdd = added.Add;

            Assert.True(smartHQ.Link(user, password));

            Assert.True(smartHQ.isLinked);
            // One visit to the login pages and one token callback carrying the same token the
            // client now holds.
            Assert.Equal(1, count(cAuthorize));
            Assert.Equal(new[] { smartHQ.token }, tokens);
            // Two device-list requests mean the list came in two pages and both were read.
            Assert.Equal(2, count(cDeviceList));
            // Appliances are added in the server's list order across both pages.
            Assert.Equal(new[] { "dishwasher1", "washer1", "fridge1" }, added.Select(d => d.ID));
            Assert.Equal(3, smartHQ.Devices.Count);
            // Link returns before the stream has registered, so the register message is waited
            // for.
            waitFor(() => smartHQ.isStreaming && cloud.received.Any(m => (string)m["resource"] == "register"));
        }

        [Fact]
        public void savedTokenSkipsTheLoginPagesUntilRefused()
        {
            Assert.True(smartHQ.Link(user, password));
            string saved = smartHQ.token;

            // A valid saved token skips the login pages, so the authorize count stays at one.
            Assert.True(smartHQ.Link(user, password, saved));
            Assert.Equal(1, count(cAuthorize));

            // A token the server refuses sends Link back through the login pages, and the link
            // still succeeds.
            Assert.True(smartHQ.Link(user, password, "refused"));
            Assert.Equal(2, count(cAuthorize));
        }

        [Fact]
        public void refusedLoginsFailTheLink()
        {
            bool invalid = false;
            smartHQ.onInvalidLogin = () => invalid = true;
            // A wrong password fails the link, raises onInvalidLogin and leaves the client
            // unlinked.
            Assert.False(smartHQ.Link(user, "wrong"));
            Assert.True(invalid);
            Assert.False(smartHQ.isLinked);

            // A client with an empty secret fails before any login page: the error mentions
            // credentials and the authorize count stays at one, from the first attempt.
            var anonymous = newSmartHQ();
            anonymous.clientSecret = string.Empty;
            anonymous.onInvalidLogin = () => Assert.Fail("no login was tried");
            Assert.False(anonymous.Link(user, password));
            Assert.Contains(errors, e => e.Contains("credentials"));
            Assert.Equal(1, count(cAuthorize));
        }

        [Fact]
        public void relinkRemovesApplianceThatLeftTheAccount()
        {
            var removed = new List<SmartHQAppliance>();
            smartHQ.onRemove = removed.Add;
            Assert.True(smartHQ.Link(user, password));

            // Removing index 1 takes washer1 off the server's list before the second link.
            cloud.appliances.RemoveAt(1);
            Assert.True(smartHQ.Link(user, password));

            // A relink reports an appliance no longer listed through onRemove, marks it
            // unavailable and drops it from Devices, keeping the others in order.
            Assert.Equal("washer1", Assert.Single(removed).ID);
            Assert.False(removed[0].isAvailable);
            Assert.Equal(new[] { "dishwasher1", "fridge1" }, smartHQ.Devices.Keys);
        }

        [Fact]
        public void applianceViewComesFromItsEntity()
        {
            Assert.True(smartHQ.Link(user, password));

            SmartHQAppliance dishwasher = device("dishwasher1");
            // The type is the mapped name for the entity's kind; name and model come from the
            // entity fields.
            Assert.Equal(("Dishwasher", "Kitchen Dishwasher", "PDT785SYN"), (dishwasher.applianceType, dishwasher.Name, dishwasher.Model));
            Assert.Equal((SOLNOTECApplianceStatus.running, "In Progress"), (dishwasher.status, dishwasher.statusText));
            Assert.Equal(("Normal", "Main Wash"), (dishwasher.cycle, dishwasher.stage));
            // A remainingTime of 45 gives 45 × 60 = 2700 seconds.
            Assert.Equal(45 * 60, dishwasher.secondsRemaining);                 // minutes when no unit is given
            Assert.Equal((true, false), (dishwasher.hasDoor, dishwasher.isDoorOpen));
            Assert.Equal((true, true), (dishwasher.hasStart, dishwasher.hasStop)); // run.start / run.stop services
            // Alerts hold labels built by alertWords, not the raw alert keys.
            Assert.Equal(new[] { "Rinse Aid Low" }, dishwasher.alerts);

            SmartHQAppliance washer = device("washer1");
            Assert.Equal((SOLNOTECApplianceStatus.idle, "Standby", "Cotton"), (washer.status, washer.statusText, washer.cycle));
            // The washer has no stage data, so hasStage is false.
            Assert.False(washer.hasStage);
            Assert.Equal(1800, washer.secondsRemaining);                        // unit: seconds
            Assert.Equal((true, false), (washer.hasDoor, washer.isDoorOpen));
            Assert.Equal((true, true), (washer.hasStart, washer.hasStop));       // start/stop choice keys
            Assert.Equal(new[] { "Drain Failure" }, washer.alerts);

            SmartHQAppliance fridge = device("fridge1");
            // With no run status the fridge reads as idle with empty status text.
            Assert.Equal(("Refrigerator", SOLNOTECApplianceStatus.idle, ""), (fridge.applianceType, fridge.status, fridge.statusText));
            Assert.Equal(10 * 60, fridge.secondsRemaining);                     // timer service, unit: minutes
            Assert.Equal((true, true), (fridge.hasDoor, fridge.isDoorOpen));
            // The fridge has neither run services nor start choice keys, so hasStart is false.
            Assert.False(fridge.hasStart);
            Assert.Equal(new[] { "Leak Sensor 1 Triggered" }, fridge.alerts);
        }
    }
}
