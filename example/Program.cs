// The library's example: links to the SmartHQ cloud stand-in (stubs/SmartHQCloud), prints each appliance,
// starts the first one that has a start, and prints the updates and alerts that arrive for a few seconds.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SOLNOTEC.Devices;
using Stubs;

var cloud = new SmartHQCloud(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "account.json"));
SOLNOTECSmartHQ.cApiUrl = cloud.url + "v2/";
SmartHQAuth.cAuthUrl = cloud.url;

var smartHQ = new SOLNOTECSmartHQ()
{
    clientId = (string)cloud.account["clientId"],
    clientSecret = (string)cloud.account["clientSecret"]
};
smartHQ.onError = message => Console.WriteLine("error: " + message);
smartHQ.onUpdate = device => Console.WriteLine("update: " + device);
smartHQ.onAlert = (device, alert) => Console.WriteLine("alert: " + device.Name + ": " + alert);

Console.WriteLine("linked: " + smartHQ.Link((string)cloud.account["user"], (string)cloud.account["password"]));
foreach (SmartHQAppliance device in smartHQ.Devices.Values)
    Console.WriteLine(device + " alerts: " + string.Join(", ", device.alerts));

SmartHQAppliance first = smartHQ.Devices.Values.FirstOrDefault(d => d.hasStart);
if (first != null)
    Console.WriteLine("start " + first.Name + ": " + smartHQ.start(first));

Thread.Sleep(3000);
smartHQ.Dispose();
cloud.Stop();
