/*
 * Converts between HID reports and GnpPackets for one channel that supports GNP. Incoming reports
 * shorter than the six-byte header are logged and dropped, and the rest are split into header
 * fields and payload. GetEvents and GetReplies filter those packets by type, and Write lays a
 * packet out in the same order.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.GNP;

/// <summary>
/// GNP over a HID channel, one packet per report:
/// [destination, source, type, command, subcommand, sequence, payload...].
/// </summary>
internal class HidGnpIo : IGnpIo
{
    private const int HeaderLength = 6;
    private readonly IHidChannel hidChannel;
    private readonly IObservable<GnpPacket> packets;

    private HidGnpIo(IHidChannel hidChannel, string transportId, ILogger logger)
    {
        this.hidChannel = hidChannel;
        // Not shared: each subscriber subscribes to the channel's reports itself and runs the
        // length check itself. Example: [0x01, 0x04, 3, 0, 0, 5, 1] becomes a Reply from 0x04 to
        // 0x01 with ConfigMode Enter, sequence 5 and payload [1].
        packets = hidChannel.Reports
            .Where(report =>
            {
                if (report.Length >= HeaderLength)
                    return true;
                logger.Write($"Dropped a GNP report of {report.Length} bytes on {transportId}", LogLevel.Warning);
                return false;
            })
            .Select(report => new GnpPacket(
                new GnpAddress(report[0]),
                new GnpAddress(report[1]),
                (PacketType)report[2],
                (GnpCommand)report[3],
                (GnpSubCommand)report[4],
                report[HeaderLength..],
                report[5]));
    }

    /// <summary>
    /// Null when the channel carries no GNP.
    /// </summary>
    public static HidGnpIo? Create(IHidChannel hidChannel, string transportId, ILogger logger) =>
        hidChannel.SupportsGnp ? new HidGnpIo(hidChannel, transportId, logger) : null;

    public IObservable<GnpPacket> GetEvents() => packets.Where(packet => packet.Type == PacketType.Event);

    public IObservable<GnpPacket> GetReplies() =>
        packets.Where(packet => packet.Type is PacketType.Reply or PacketType.Nack);

    /// <summary>
    /// Writes only the low byte of SequenceNumber, so 256 goes out as 0.
    /// </summary>
    public void Write(GnpPacket packet) => hidChannel.WriteReport([
        packet.Destination.Value,
        packet.Source.Value,
        (byte)packet.Type,
        (byte)packet.Command,
        (byte)packet.SubCommand,
        (byte)packet.SequenceNumber,
        .. packet.Payload]);
}
