/*
 * Represents one live connection, identified by its transport id, until Disconnect is called.
 * After that, IsConnected stays false and OnDisconnect has fired.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Core;

internal class Connection(ConnectionId id) : IConnectionInternal, IDisconnectMonitor
{
    private readonly AsyncSubject<Unit> disconnected = new();

    public ConnectionId Id => id;
    /// <summary>
    /// Signals once; a late subscriber still gets it.
    /// </summary>
    public IObservable<Unit> OnDisconnect => disconnected;
    public bool IsConnected => !disconnected.IsCompleted;

    public void Disconnect()
    {
        disconnected.OnNext(Unit.Default);
        disconnected.OnCompleted();
    }

    /// <summary>
    /// Compares by identity, not by Id, so a reconnect on the same transport id counts as a
    /// different connection.
    /// </summary>
    public bool Equals(IDisconnectable? other) => ReferenceEquals(this, other);
}
