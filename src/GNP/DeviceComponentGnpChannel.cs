/*
 * Pairs a connection's GNP channel with a device address, and takes its connection state and
 * disconnect signal from the internal connection object. Two instances count as equal when they
 * share the same address and the same channel object.
 */
using System;
using System.Reactive;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.GNP;

internal class DeviceComponentGnpChannel : IDeviceComponentGnpChannel
{   
    public IObservable<Unit> OnDisconnect => connection.OnDisconnect;
    public IConnectionGnpChannel Channel { get; private set; }
    public GnpAddress Address { get; private set; }
    public bool IsConnected => connection.IsConnected;

    public DeviceComponentGnpChannel(
        IConnectionGnpChannel channel,
        GnpAddress address,
        IConnectionInternal connection)
    {
        this.connection = connection;

        Channel = channel;
        Address = address;
    }
    
    public bool Equals(IDisconnectable? obj) => IsEqual(obj);    

    public bool IsEqual(IDisconnectable? obj)
    {
        // Channel is an interface type, so == here is reference equality and two distinct channel
        // objects never match.
        return obj is IDeviceComponentGnpChannel item
            && item.Address == Address
            && item.Channel == Channel;
    }

    private readonly IConnectionInternal connection;
}
