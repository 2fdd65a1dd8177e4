// Stand-in for the host: the DeviceConnector (the separate program that owns the USB headsets and
// relays their traffic) with one headset behind it, which can't be had here. The headset is one
// device on the connections "usb-1" and "dongle-1", GNP address 0x04. It answers from its own state,
// synchronously inside WriteAction. It is not the real DeviceConnector or headset.
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.Stubs;

public class DeviceConnectorStandIn : ITransport
{
    private const string DeviceId = "headset-1";
    private const byte Address = 0x04;
    private readonly Subject<EventBase> events = new();
    /// <summary>
    /// Transport id -> whether the connection carries GNP.
    /// </summary>
    private readonly Dictionary<string, bool> connections = new() { ["usb-1"] = true, ["dongle-1"] = true };

    public bool InCall { get; set; }
    public bool RebootSupported { get; set; } = true;
    public HashSet<string> CallLocksHeldElsewhere { get; } = [];
    public HashSet<string> HeldCallLocks { get; } = [];
    /// <summary>
    /// The GNP event packets that reached the headset, as written.
    /// </summary>
    public List<byte[]> ReceivedEvents { get; } = [];

    public event EventHandler? FatalError { add { } remove { } }
    public IObservable<EventBase> DeviceConnectorEvents => events;

    public void Start()
    {
        foreach (var (id, supportsGnp) in connections)
            events.OnNext(new ConnectionAddedEvent(id, DeviceId, supportsGnp, Address));
    }

    public void AddConnection(string transportId, bool supportsGnp)
    {
        connections[transportId] = supportsGnp;
        events.OnNext(new ConnectionAddedEvent(transportId, DeviceId, supportsGnp, Address));
    }

    public void RemoveConnection(string transportId)
    {
        connections.Remove(transportId);
        events.OnNext(new ConnectionRemovedEvent(transportId));
    }

    /// <summary>
    /// A GNP event from the headset to the SDK's address 0x01.
    /// </summary>
    public void SendEvent(string transportId, byte command, byte subCommand, params byte[] payload) =>
        events.OnNext(new HidReportEvent(transportId,
            [0x01, Address, (byte)PacketType.Event, command, subCommand, 0, .. payload]));

    public void WriteAction(ActionBase action)
    {
        switch (action)
        {
            case TakeCallLockAction take:
                var acquired = !CallLocksHeldElsewhere.Contains(take.TransportId) && HeldCallLocks.Add(take.TransportId);
                events.OnNext(new CallLockEvent(take.TransportId, acquired));
                break;
            case ReleaseCallLockAction release:
                HeldCallLocks.Remove(release.TransportId);
                break;
            case WriteHidReportAction write when write.Report[0] == Address:
                Answer(write.TransportId, write.Report);
                break;
        }
    }

    private void Answer(string transportId, byte[] request)
    {
        void Reply(PacketType type, byte subCommand, params byte[] payload) =>
            events.OnNext(new HidReportEvent(transportId,
                [request[1], Address, (byte)type, request[3], subCommand, request[5], .. payload]));

        var (type, command, subCommand) = ((PacketType)request[2], (GnpCommand)request[3], (GnpSubCommand)request[4]);
        if (type == PacketType.Event)
            ReceivedEvents.Add(request);
        else if (!RebootSupported || command != GnpCommand.ConfigMode || subCommand > GnpSubCommand.End)
            Reply(PacketType.Nack, (byte)NackSubcommand.UnknownCmd);
        else if (subCommand == GnpSubCommand.Enter)
            Reply(PacketType.Reply, request[4], InCall ? (byte)0 : (byte)1);
        else
        {
            Reply(PacketType.Reply, request[4]);
            Reboot();
        }
    }

    private void Reboot()
    {
        var current = connections.ToList();
        current.ForEach(connection => RemoveConnection(connection.Key));
        current.ForEach(connection => AddConnection(connection.Key, connection.Value));
    }

    public void Dispose() => events.OnCompleted();
}
