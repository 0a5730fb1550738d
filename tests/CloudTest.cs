using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A SOLNOTECSmartHQ pointed at a fresh cloud stand-in. The addresses are static, so these tests share one
    /// collection and never run in parallel.
    /// </summary>
    [Collection("cloud")]
    public abstract class CloudTest : IDisposable
    {
        protected const string cDeviceList = "GET /v2/SingleComponent_EntityConfigurationWhirlpool/v1/subscriptions/me";

        protected readonly SmartHQCloud cloud = new SmartHQCloud(Path.Combine(AppContext.BaseDirectory, "account.json"));
        protected readonly SOLNOTECSmartHQ smartHQ;
        protected readonly List<string> errors = new List<string>();
        protected readonly List<SOLNOTECApplianceDevice> updates = new List<SOLNOTECApplianceDevice>();

        protected CloudTest()
        {
            SOLNOTECSmartHQ.cApiUrl = cloud.url + "v2/";
            SmartHQAuth.cAuthUrl = cloud.url;
            smartHQ = newSmartHQ();
        }

        protected SOLNOTECSmartHQ newSmartHQ()
        {
            var hq = new SOLNOTECSmartHQ()
            {
                clientId = (string)cloud.account["clientId"],
                clientSecret = (string)cloud.account["clientSecret"],
                // another host name for the same stand-in: the code is taken from it, it is never fetched
                redirectUri = cloud.url.Replace("127.0.0.1", "localhost") + "callback"
            };
            hq.onError = message => { lock (errors) errors.Add(message); };
            hq.onUpdate = device => { lock (updates) updates.Add(device); };
            return hq;
        }

        protected string user => (string)cloud.account["user"];
        protected string password => (string)cloud.account["password"];

        protected SmartHQAppliance device(string id) => smartHQ.Devices[id];

        protected int count(string request) { lock (cloud.requests) return cloud.requests.FindAll(r => r == request).Count; }

        /// <summary>Waits up to ten seconds for a condition.</summary>
        internal static void waitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            smartHQ.Dispose();
            cloud.Stop();
        }
    }
}
