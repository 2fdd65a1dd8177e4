/*
 * Describes GNP requests as data: each command pairs a GnpCommand and a GnpSubCommand with a
 * function that builds the request payload or reads the reply packet, so channel code can send any
 * of them the same way. GnpReadWriteCommand reuses a read command's identity and parser and adds a
 * payload serializer.
 */
using System;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.GNP.Commands;

internal interface IGnpReadCommand<R>
{
    GnpCommand Command { get; }
    GnpSubCommand SubCommand { get; }
    R Deserialize(GnpPacket reply);
}

internal interface IGnpWriteCommand<W>
{
    GnpCommand Command { get; }
    GnpSubCommand SubCommand { get; }
    byte[] Serialize(W value);
}

internal interface IGnpReadWriteCommand<R, W> : IGnpReadCommand<R>, IGnpWriteCommand<W>
{
}

internal record GnpReadCommand<R>(GnpCommand Command, GnpSubCommand SubCommand, Func<GnpPacket, R> Deserializer)
    : IGnpReadCommand<R>
{
    public R Deserialize(GnpPacket reply) => Deserializer(reply);
}

internal record GnpWriteCommand<W>(GnpCommand Command, GnpSubCommand SubCommand, Func<W, byte[]> Serializer)
    : IGnpWriteCommand<W>
{
    public byte[] Serialize(W value) => Serializer(value);
}

/// <summary>
/// A read whose request carries the serialized value as its payload.
/// </summary>
internal class GnpReadWriteCommand<R, W>(IGnpReadCommand<R> read, Func<W, byte[]> serialize) : IGnpReadWriteCommand<R, W>
{
    public GnpCommand Command => read.Command;
    public GnpSubCommand SubCommand => read.SubCommand;
    public R Deserialize(GnpPacket reply) => read.Deserialize(reply);
    public byte[] Serialize(W value) => serialize(value);
}

internal static class GnpCommands
{
    public static readonly IGnpReadCommand<bool> GnpEnterConfigMode =
        new GnpReadCommand<bool>(GnpCommand.ConfigMode, GnpSubCommand.Enter, ToBool);

    /// <summary>
    /// Sends true as payload [1] and false as [0].
    /// </summary>
    public static readonly IGnpWriteCommand<bool> GnpEndConfigMode =
        new GnpWriteCommand<bool>(GnpCommand.ConfigMode, GnpSubCommand.End, value => [(byte)(value ? 1 : 0)]);

    /// <summary>
    /// Needs a payload of exactly one byte: [0] gives false, [1] or [2] gives true, and [] or [1,
    /// 0] throws InvalidPayloadException.
    /// </summary>
    private static bool ToBool(GnpPacket reply) => reply.Payload.Length == 1
        ? reply.Payload[0] != 0
        : throw new InvalidPayloadException($"Expected 1 byte, got {reply.Payload.Length}.");
}
