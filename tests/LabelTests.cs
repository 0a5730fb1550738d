/*
 * Checks the static helpers that turn cloud keys into display labels (words, alertWords, typeName
 * and tail) and SmartHQAuth.inputs, which reads the fields of one form out of a login page. Each
 * test feeds fixed strings and compares exact output, so any change to the label rules shows up
 * here.
 */
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The public label rules of SmartHQAppliance and the login form reader of SmartHQAuth.</summary>
    public class LabelTests
    {
        [Fact]
        public void wordsUseOverridesThenSplitWords()
        {
            // END_OF_RUN has a fixed label and "none" gives empty; other keys are split on
            // underscores and dots, repeated dots add no empty word, and each word is capitalized.
            Assert.Equal("Cycle Complete", SmartHQAppliance.words("END_OF_RUN"));
            Assert.Equal(string.Empty, SmartHQAppliance.words("none"));
            Assert.Equal("Off Auto", SmartHQAppliance.words("off_auto"));
            Assert.Equal("Cool Fan", SmartHQAppliance.words("COOL..fan"));
            // null gives an empty string rather than an exception.
            Assert.Equal(string.Empty, SmartHQAppliance.words(null));
        }

        [Fact]
        public void alertWordsWithoutSensorId()
        {
            // Only known endings are rewritten; the part before them is kept exactly as given, as
            // "coffee" and "salt_level" show.
            Assert.Equal("coffee Pod Detected", SmartHQAppliance.alertWords("coffee_pod_detected"));
            Assert.Equal("salt_level Too Low", SmartHQAppliance.alertWords("salt_level_too_low"));
            // Some whole keys map to fixed labels, and an unknown key falls back to splitting and
            // capitalizing every word.
            Assert.Equal("Drain Failure", SmartHQAppliance.alertWords("washer_needs_service_drain_error"));
            Assert.Equal("Door Open", SmartHQAppliance.alertWords("door_is_open"));
            Assert.Equal("Some New Alert", SmartHQAppliance.alertWords("some_new_alert"));
        }

        [Fact]
        public void alertWordsShowSensorIdOneBased()
        {
            // A trailing number is a zero-based sensor index shown plus one: _0 becomes Sensor 1
            // and _2 becomes Sensor 3.
            Assert.Equal("Leak Sensor 1 Triggered", SmartHQAppliance.alertWords("leak_sensor_active_0"));
            Assert.Equal("Water Pressure Sensor 3", SmartHQAppliance.alertWords("water_pressure_failure_2"));
            Assert.Equal("Leak Sensor 2 Offline", SmartHQAppliance.alertWords("leak_sensor_offline_1"));
        }

        [Fact]
        public void typeNameMapsKinds()
        {
            // Kinds match without case and null gives "Appliance"; an unknown kind comes back with
            // only its first letter raised.
            Assert.Equal("Washer", SmartHQAppliance.typeName("CLOTHES_WASHER"));
            Assert.Equal("Air Conditioner", SmartHQAppliance.typeName("general_ac"));
            Assert.Equal("Appliance", SmartHQAppliance.typeName(null));
            Assert.Equal("Toaster_oven", SmartHQAppliance.typeName("toaster_oven"));
        }

        [Fact]
        public void tailStripsPrefixOrDots()
        {
            // A smarthq_ prefix, matched without case, is dropped, or else everything up to the
            // last dot; a value with neither comes back unchanged.
            Assert.Equal("X", SmartHQAppliance.tail("smarthq_mode_X"));
            Assert.Equal("DELAY", SmartHQAppliance.tail("SMARTHQ_DELAY"));
            Assert.Equal("in_progress", SmartHQAppliance.tail("cloud.smarthq.type.runstatus.in_progress"));
            Assert.Equal("plain", SmartHQAppliance.tail("plain"));
            Assert.Equal(string.Empty, SmartHQAppliance.tail(null));
        }

        [Fact]
        public void inputsReadTheNamedForm()
        {
            // The page holds another form before and a second post form after, a nameless input, a
            // repeated name, an entity-encoded value and a self-closing tag.
            string page = "<form id=\"other\"><input name=\"x\" value=\"1\"></form>"
                + "<form id=\"frmLogIn\" method=\"post\">"
                + "<input type=\"hidden\" name=\"state\" value=\"a&amp;b\">"
                + "<input name=\"username\" value=\"1\"><input name=\"password\"><input value=\"nameless\">"
                + "<input name=\"username\" value=\"2\"><input name=\"uri\" value=\"a/b\"/></form>"
                + "<form method=\"post\" action=\"/u/consent?state=(1).x\"><input name=\"state\" value=\"s\"></form>";

            // The second argument can be a form id or, as the last check shows, the attribute text
            // of the opening form tag.
            var inputs = SmartHQAuth.inputs(page, "frmLogIn");

            // Four names from frmLogIn only: the nameless input is skipped, a repeated name keeps
            // its last value, a missing value reads as empty and &amp; is decoded.
            Assert.Equal(4, inputs.Count);
            Assert.Equal("a/b", inputs["uri"]);
            Assert.Equal("a&b", inputs["state"]);
            Assert.Equal("2", inputs["username"]);
            Assert.Equal(string.Empty, inputs["password"]);
            // An unknown form gives an empty dictionary, not null.
            Assert.Empty(SmartHQAuth.inputs(page, "frmMissing"));
            Assert.Equal("s", SmartHQAuth.inputs(page, "method=\"post\" action=\"/u/consent?state=(1).x\"")["state"]);
        }
    }
}
