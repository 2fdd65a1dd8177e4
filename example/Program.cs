// The SDK over the DeviceConnector stand-in: list a headset's connections, take and release its call
// lock, reboot it, and see the reboot refused while it is in a call.
using System.Reactive.Linq;
using Fenlario.NET.Sdk;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Maintenance;
using Fenlario.NET.Sdk.Stubs;

var standIn = new DeviceConnectorStandIn();
using var sdk = new FenlarioSdk(standIn, new ConsoleLogger(), new TransportLoggingConfiguration { Enabled = true });
var device = await sdk.DeviceAdded.FirstAsync();
string Connections() => string.Join(", ", device.CurrentConnections.Select(c => c.Id.TransportId));
Console.WriteLine($"Connections: {Connections()}");

var callLock = sdk.GetCallLock(device);
Console.WriteLine($"Call lock taken: {await callLock.TryTakeCallLock()}");
callLock.ReleaseCallLock();
Console.WriteLine($"Call lock released, held: {await callLock.LockHeld.FirstAsync()}");

await new DeviceRebooter().Reboot(device);
Console.WriteLine($"Rebooted; connections back: {Connections()}");

standIn.InCall = true;
try
{
    await new DeviceRebooter().Reboot(device);
}
catch (Exception e)
{
    Console.WriteLine($"Reboot in a call: {e.GetType().Name}: {e.Message}");
}

class ConsoleLogger : ILogger
{
    public void Write(string message, LogLevel level, StackLayer layer = StackLayer.NetLib) =>
        Console.WriteLine($"[{level}] {message}");
}
