/*
 * Builds GNP packets stamped with this connection's source address and hands them to a shared
 * queue, exposing reads, writes and events as observables. Reads and writes each draw a wrapping
 * one-byte sequence number per request, while events always carry the fixed event number. Incoming
 * events come straight from the underlying IO object, not through the queue.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.GNP.Commands;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.GNP;

internal class ConnectionGnpChannel : IConnectionGnpChannel
{
    /// <summary>
    /// Each access calls gnpIo.GetEvents() again rather than caching the observable.
    /// </summary>
    public IObservable<GnpPacket> Events => gnpIo.GetEvents();

    public ConnectionGnpChannel(
        GnpAddress sourceAddress,
        IGnpQueue gnpQueue,
        IGnpIo gnpIo)
    {
        this.sourceAddress = sourceAddress;
        this.gnpQueue = gnpQueue;
        this.gnpIo = gnpIo;
    }

    /// <summary>
    /// Command and subcommand come from the command object, and the value is serialized into the
    /// payload here, so a serializer exception surfaces inside whichever public method called this.
    /// </summary>
    private GnpPacket MakeGnpPacket<W>(
        GnpAddress destination,
        PacketType type,
        int sequenceNumber,
        IGnpWriteCommand<W> write,
        W value)
    {
        return new GnpPacket(
            destination,
            sourceAddress,
            type,
            write.Command,
            write.SubCommand,
            write.Serialize(value),
            sequenceNumber);
    }

    public void SendEvent<E>(IGnpWriteCommand<E> ev, E value, GnpAddress destination)
    {
        var packet = MakeGnpPacket(destination, PacketType.Event, EventSequenceNumber, ev, value);
        gnpQueue.SendEvent(packet);
    }

    /// <summary>
    /// The read command is wrapped with a serializer that ignores its argument and returns an empty
    /// array, so the default value passed below never reaches the payload and the request goes out
    /// with no data.
    /// </summary>
    public IObservable<R> Read<R>(IGnpReadCommand<R> read, GnpAddress destination,
        int timeoutMs = DefaultRequestTimeoutMs)
    {
        return ReadWithParams(
            new GnpReadWriteCommand<R, R>(read, _ => Array.Empty<byte>()),
            default!,
            destination,
            timeoutMs);
    }

    public IObservable<R> ReadWithParams<R, W>(
        IGnpReadWriteCommand<R, W> readWrite,
        W value,
        GnpAddress destination,
        int timeoutMs = DefaultRequestTimeoutMs)
    {
        // The packet, including its sequence number, is built inside the lambda given to
        // RxHelpers.FailAsync, and each reply from the queue is turned into an R by the command's
        // Deserialize.
        return RxHelpers.FailAsync(() =>
        {   
            var request = MakeGnpPacket(destination, PacketType.Read, GetNextSequenceNumber(),
                readWrite, value);

                return gnpQueue
                .SendRead(request, timeoutMs)
                .Select(reply => readWrite.Deserialize(reply));
        });
    }

    public IObservable<bool> Write<W>(
        IGnpWriteCommand<W> write,
        W value,
        GnpAddress destination,
        int timeoutMs = DefaultRequestTimeoutMs)
    {
        return RxHelpers.FailAsync(() =>
        {   
            var packet = MakeGnpPacket(
                destination, PacketType.Write, GetNextSequenceNumber(), write, value);

            // Reply content is discarded; every reply the queue emits becomes true.
            return gnpQueue.SendWrite(packet, timeoutMs)
                .Select(_ => true);
        });
    }

    private readonly GnpAddress sourceAddress;
    private readonly IGnpQueue gnpQueue;
    private readonly IGnpIo gnpIo;
    public const int DefaultRequestTimeoutMs = 2500;
    public const int EventSequenceNumber = 0;
    /// <summary>
    /// Because this is a byte, numbering wraps: the first request gets 0, the 256th gets 255 and
    /// the 257th gets 0 again.
    /// </summary>
    private byte nextSequenceNumber;
    /// <summary>
    /// Returns the current value and then advances it, so the number used is the one before the
    /// increment.
    /// </summary>
    private int GetNextSequenceNumber()
    {
        var current = nextSequenceNumber;
        nextSequenceNumber++; //Overflow from 255 to 0 is fine
        return current;
    }
}
