/*
 * Declares the GNP layers. IGnpIo moves raw packets, IGnpQueue sends a request and yields its
 * matching reply, IConnectionGnpChannel sends typed commands to a given address over one
 * connection, and IGnpChannel fixes that address for one component. IGnpChannelFactory builds a
 * connection's channel, or returns null when the connection carries no GNP.
 */
using System;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP.Commands;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.GNP;

internal interface IConnectionGnpChannel
{
    IObservable<GnpPacket> Events { get; }
    void SendEvent<E>(IGnpWriteCommand<E> ev, E value, GnpAddress destination);
    IObservable<R> Read<R>(IGnpReadCommand<R> read, GnpAddress destination,
        int timeoutMs = ConnectionGnpChannel.DefaultRequestTimeoutMs);
    /// <summary>
    /// The value is serialized into the request's payload, and the reply is parsed by the read
    /// part.
    /// </summary>
    IObservable<R> ReadWithParams<R, W>(IGnpReadWriteCommand<R, W> readWrite, W value, GnpAddress destination,
        int timeoutMs = ConnectionGnpChannel.DefaultRequestTimeoutMs);
    IObservable<bool> Write<W>(IGnpWriteCommand<W> write, W value, GnpAddress destination,
        int timeoutMs = ConnectionGnpChannel.DefaultRequestTimeoutMs);
}

/// <summary>
/// A connection's channel bound to one component's address.
/// </summary>
internal interface IGnpChannel
{
    IConnectionGnpChannel Channel { get; }
    GnpAddress Address { get; }

    /// <summary>
    /// These default members forward to the connection channel with this channel's own Address and
    /// the connection channel's default timeout.
    /// </summary>
    IObservable<R> Read<R>(IGnpReadCommand<R> read) => Channel.Read(read, Address);
    IObservable<bool> Write<W>(IGnpWriteCommand<W> write, W value) => Channel.Write(write, value, Address);
}

internal interface IDeviceComponentGnpChannel : IGnpChannel, IDisconnectable
{
}

internal interface IGnpChannelFactory
{
    IConnectionGnpChannel? CreateGnpChannel(string transportId, IHidChannel hidChannel, IDisconnectMonitor disconnectMonitor);
}

internal interface IGnpQueue
{
    void SendEvent(GnpPacket packet);
    IObservable<GnpPacket> SendRead(GnpPacket request, int timeoutMs);
    IObservable<GnpPacket> SendWrite(GnpPacket request, int timeoutMs);
}

internal interface IGnpIo
{
    IObservable<GnpPacket> GetEvents();
    IObservable<GnpPacket> GetReplies();
    void Write(GnpPacket packet);
}
