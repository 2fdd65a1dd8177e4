using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.GNP;

/// <summary>
/// Sends requests one at a time and matches each reply by its sequence number. A request still
/// waiting when the connection drops completes with no value.
/// </summary>
internal class GnpQueue(IGnpIo gnpIo, GnpLock gnpLock, IDisconnectMonitor disconnectMonitor, ILogger logger) : IGnpQueue
{
    public void SendEvent(GnpPacket packet) => gnpIo.Write(packet);

    public IObservable<GnpPacket> SendRead(GnpPacket request, int timeoutMs) => Send(request, timeoutMs);

    public IObservable<GnpPacket> SendWrite(GnpPacket request, int timeoutMs) => Send(request, timeoutMs);

    private IObservable<GnpPacket> Send(GnpPacket request, int timeoutMs)
    {
        var timeout = TimeSpan.FromMilliseconds(timeoutMs);
        var reply = gnpIo.GetReplies()
            .Where(packet => packet.SequenceNumber == request.SequenceNumber)
            .Take(1)
            .Timeout(timeout, Observable.Throw<GnpPacket>(
                new NoReplyException(request.Command, request.SubCommand, timeout)))
            .Select(packet => packet.Type == PacketType.Nack
                ? throw NackException.Create((NackSubcommand)packet.SubCommand)
                : packet)
            .Do(_ => { }, error => logger.Write(error.Message, LogLevel.Debug))
            .TakeUntil(disconnectMonitor.OnDisconnect);

        // The reply may come while the request is written, so it is watched first.
        return gnpLock.Run(reply.SubscribeThen(() => gnpIo.Write(request)));
    }
}
