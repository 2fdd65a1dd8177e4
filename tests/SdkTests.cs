using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GNP.Commands;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.Maintenance;
using Fenlario.NET.Sdk.Stubs;
using Xunit;

namespace Fenlario.NET.Sdk.Tests;

public class SdkTests
{
    private class NoLogger : ILogger
    {
        public void Write(string message, LogLevel level, StackLayer layer = StackLayer.NetLib) { }
    }

    private readonly DeviceConnectorStandIn standIn = new();
    private readonly FenlarioSdk sdk;
    private readonly IDevice device;

    public SdkTests()
    {
        sdk = new FenlarioSdk(standIn, new NoLogger(), new TransportLoggingConfiguration());
        device = sdk.DeviceAdded.FirstAsync().Wait();
    }

    [Fact]
    public async Task Reboot_EndsConfigModeAndTheConnectionsComeBack()
    {
        var before = device.CurrentConnections;

        await new DeviceRebooter().Reboot(device);

        Assert.Equal(["usb-1", "dongle-1"], device.CurrentConnections.Select(c => c.Id.TransportId));
        // The connections back after the reboot are new objects. Connection doesn't override
        // object.Equals, so Intersect compares references and finds none in common, even though
        // the transport ids match.
        Assert.Empty(device.CurrentConnections.Intersect(before));
    }

    [Fact]
    public async Task Reboot_InACall_ThrowsDeviceStateException()
    {
        standIn.InCall = true;

        await Assert.ThrowsAsync<DeviceStateException>(() => new DeviceRebooter().Reboot(device));
    }

    [Fact]
    public async Task Reboot_NotSupportedByTheDevice_ThrowsFeatureNotSupportedException()
    {
        standIn.RebootSupported = false;

        await Assert.ThrowsAsync<FeatureNotSupportedException>(() => new DeviceRebooter().Reboot(device));
    }

    [Fact]
    public async Task Reboot_NoConnectionCarriesGnp_ThrowsFeatureNotSupportedException()
    {
        standIn.RemoveConnection("usb-1");
        standIn.RemoveConnection("dongle-1");
        // bt-1 still belongs to headset-1, but its null GNP channel leaves GetGnpChannel nothing
        // to return.
        standIn.AddConnection("bt-1", supportsGnp: false);

        await Assert.ThrowsAsync<FeatureNotSupportedException>(() => new DeviceRebooter().Reboot(device));
    }

    [Fact]
    public async Task CallLock_IsTakenOnEveryConnectionAndGivenBack()
    {
        var callLock = sdk.GetCallLock(device);

        Assert.True(await callLock.TryTakeCallLock());
        Assert.True(await callLock.LockHeld.FirstAsync());
        // Expects one held lock per connection, in the device's connection order.
        Assert.Equal(["usb-1", "dongle-1"], standIn.HeldCallLocks);

        callLock.ReleaseCallLock();
        Assert.Empty(standIn.HeldCallLocks);
        Assert.False(await callLock.LockHeld.FirstAsync());
    }

    [Fact]
    public async Task CallLock_OneConnectionHeldElsewhere_IsFalseAndGivesBackTheOthers()
    {
        // usb-1 is granted and dongle-1 refused; the test expects the whole take to fail and
        // usb-1's lock to be released again.
        standIn.CallLocksHeldElsewhere.Add("dongle-1");

        Assert.False(await sdk.GetCallLock(device).TryTakeCallLock());
        Assert.Empty(standIn.HeldCallLocks);
    }

    [Fact]
    public async Task CallLock_ConnectionAddedWhileHeld_GetsTheLock()
    {
        await sdk.GetCallLock(device).TryTakeCallLock();

        // Joins the existing device while its lock is held, and the test expects the lock to be
        // taken on it too.
        standIn.AddConnection("bt-1", supportsGnp: true);

        Assert.Contains("bt-1", standIn.HeldCallLocks);
    }

    [Fact]
    public async Task Gnp_NoAnswer_ThrowsNoReplyException()
    {
        var otherAddress = new GnpAddress(0x09);
        var read = device.GetGnpChannel().Channel.Read(GnpCommands.GnpEnterConfigMode, otherAddress, timeoutMs: 100);

        await Assert.ThrowsAsync<NoReplyException>(async () => await read);
    }

    [Fact]
    public async Task Gnp_EventsGoBothWays()
    {
        var gnpChannel = device.GetGnpChannel();
        // ToTask subscribes now, before the headset's event is raised synchronously below. The
        // event comes on usb-1, whose channel is the device's first one carrying GNP.
        var received = gnpChannel.Channel.Events.FirstAsync().ToTask();

        standIn.SendEvent("usb-1", (byte)GnpCommand.ConfigMode, (byte)GnpSubCommand.End, 7);
        gnpChannel.Channel.SendEvent(GnpCommands.GnpEndConfigMode, true, gnpChannel.Address);

        Assert.Equal([7], (await received).Payload);
        // The [6..] skips the six-byte header, and true is serialized as [1].
        Assert.Equal([1], standIn.ReceivedEvents.Single()[6..]);
    }

    /// <summary>
    /// The test expects UnknownCmd and UnknownSubCmd to share one type, and AccessDenied to get the
    /// base NackException.
    /// </summary>
    [Theory]
    [InlineData((byte)NackSubcommand.UnknownCmd, typeof(UnsupportedRequestException))]
    [InlineData((byte)NackSubcommand.UnknownSubCmd, typeof(UnsupportedRequestException))]
    [InlineData((byte)NackSubcommand.IllegalParam, typeof(IllegalParamException))]
    [InlineData((byte)NackSubcommand.BadState, typeof(BadStateException))]
    [InlineData((byte)NackSubcommand.AccessDenied, typeof(NackException))]
    public void NackException_Create_GivesEachReasonItsType(byte reason, Type expected)
    {
        var exception = NackException.Create((NackSubcommand)reason);

        Assert.IsType(expected, exception);
        Assert.Equal((NackSubcommand)reason, exception.SubCommand);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TransportLog_HoldsEventsInAndActionsOutOnlyWhenEnabled(bool enabled)
    {
        // Builds a fresh absolute path, which the file system helper keeps as it is instead of
        // placing it under the base directory.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        var logging = new TransportLoggingConfiguration { Enabled = enabled, LogPath = path };
        using var loggedSdk = new FenlarioSdk(new DeviceConnectorStandIn(), new NoLogger(), logging);

        await loggedSdk.GetCallLock(await loggedSdk.DeviceAdded.FirstAsync()).TryTakeCallLock();

        // With logging off, no file is created at all.
        Assert.Equal(enabled, File.Exists(path));
        if (enabled)
        {
            var log = File.ReadAllText(path);
            Assert.Contains("\"direction\": \"in\"", log);
            Assert.Contains("\"direction\": \"out\"", log);
            File.Delete(path);
        }
    }
}
