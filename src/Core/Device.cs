/*
 * Groups every connection reported for one device, each stored with the GNP channel it carries or
 * null. Add and Remove keep the list and raise ConnectionAdded or ConnectionRemoved, and Remove
 * also disconnects the connection it dropped. The device's GNP channel comes from whichever stored
 * connection first has one, and GetGnpChannel turns its absence into a
 * FeatureNotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.Modules.CallControl.CallLock;

namespace Fenlario.NET.Sdk.Core;

internal class Device : IDevice
{
    private readonly List<(Connection Connection, IDeviceComponentGnpChannel? GnpChannel)> connections = [];
    private readonly Subject<IConnection> connectionAdded = new();
    private readonly Subject<IConnection> connectionRemoved = new();

    public Device(IConnectionCallLock connectionCallLock, ILogger logger)
    {
        CallLock = new DeviceCallLock(connectionCallLock, this, logger);
    }

    public IDeviceCallLock CallLock { get; }
    public IReadOnlyList<IConnection> CurrentConnections => connections.Select(c => c.Connection).ToList();
    public IObservable<IConnection> ConnectionAdded => connectionAdded;
    public IObservable<IConnection> ConnectionRemoved => connectionRemoved;
    /// <summary>
    /// Looks in insertion order, so with usb-1 and dongle-1 both carrying GNP, usb-1's channel is
    /// used until usb-1 is removed.
    /// </summary>
    public IDeviceComponentGnpChannel? GnpChannel => connections.Select(c => c.GnpChannel).FirstOrDefault(c => c != null);

    public void Add(Connection connection, IDeviceComponentGnpChannel? gnpChannel)
    {
        connections.Add((connection, gnpChannel));
        connectionAdded.OnNext(connection);
    }

    public void Remove(string transportId)
    {
        var index = connections.FindIndex(c => c.Connection.Id.TransportId == transportId);
        // Unknown ids are ignored, which lets the SDK offer every removal to every device.
        if (index < 0) return;

        var connection = connections[index].Connection;
        connections.RemoveAt(index);
        connectionRemoved.OnNext(connection);
        connection.Disconnect();
    }
}

internal static class DeviceExtensions
{
    public static IDeviceComponentGnpChannel GetGnpChannel(this IDevice device) =>
        (device as Device)?.GnpChannel
        ?? throw new FeatureNotSupportedException("The device has no connection that carries GNP");
}
