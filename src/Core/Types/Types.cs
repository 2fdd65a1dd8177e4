/*
 * Holds the public device model and the logger contract, plus internal disconnect tracking.
 * ConnectionId is a record, so two ids with the same TransportId compare equal even when they
 * belong to different connection objects.
 */
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Fenlario.NET.Sdk.Core.Types;

public enum LogLevel { Debug, Warning, Error }

public enum StackLayer { NetLib }

public interface ILogger
{
    void Write(string message, LogLevel level, StackLayer layer = StackLayer.NetLib);
}

public interface IDevice
{
    /// <summary>
    /// A copy: later changes to the device's connections don't show in it.
    /// </summary>
    IReadOnlyList<IConnection> CurrentConnections { get; }
    IObservable<IConnection> ConnectionAdded { get; }
    IObservable<IConnection> ConnectionRemoved { get; }
}

public interface IConnection
{
    ConnectionId Id { get; }
}

public record ConnectionId(string TransportId);

internal interface IDisconnectable : IEquatable<IDisconnectable>
{
    IObservable<Unit> OnDisconnect { get; }
    /// <summary>
    /// Turns false once the connection has disconnected.
    /// </summary>
    bool IsConnected { get; }
}

internal interface IConnectionInternal : IConnection, IDisconnectable
{
}
