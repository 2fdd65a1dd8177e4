namespace Fenlario.NET.Sdk.GNP.Types;

internal readonly record struct GnpAddress(byte Value);

internal enum PacketType : byte { Read, Write, Event, Reply, Nack }

internal enum GnpCommand : byte { ConfigMode }

internal enum GnpSubCommand : byte { Enter, End }

internal enum NackSubcommand : byte { UnknownCmd, UnknownSubCmd, IllegalParam, BadState, AccessDenied }

/// <summary>
/// One GNP packet; on the wire it is one HID report:
/// [destination, source, type, command, subcommand, sequence, payload...].
/// </summary>
internal record GnpPacket(
    GnpAddress Destination,
    GnpAddress Source,
    PacketType Type,
    GnpCommand Command,
    GnpSubCommand SubCommand,
    byte[] Payload,
    int SequenceNumber);
