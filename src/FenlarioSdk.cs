/*
 * Wraps the given transport in a logging transport, subscribes to its events, and then starts it.
 * Each ConnectionAddedEvent becomes a Connection with a HID channel and, when the factory returns
 * one, a GNP channel bound to the event's GNP address. Connections that share a DeviceId are
 * grouped into one Device, and a device is announced on DeviceAdded only for its first connection.
 * A ConnectionRemovedEvent is offered to every device, and all devices share one
 * ConnectionCallLock.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.Logging;
using Fenlario.NET.Sdk.Modules.CallControl.CallLock;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk;

/// <summary>
/// The SDK's entry point: turns the DeviceConnector's connection events into devices, each
/// connection with its GNP channel, each device with its call lock.
/// </summary>
public sealed class FenlarioSdk : IDisposable
{
    private readonly ITransport transport;
    private readonly ILogger logger;
    private readonly GnpChannelFactory gnpChannelFactory;
    private readonly ConnectionCallLock connectionCallLock;
    /// <summary>
    /// Keyed by DeviceId: the DeviceConnectorStandIn's usb-1 and dongle-1 both report headset-1, so
    /// they end up on one Device.
    /// </summary>
    private readonly Dictionary<string, Device> devices = [];
    private readonly ReplaySubject<IDevice> deviceAdded = new();
    private readonly IDisposable subscription;

    public FenlarioSdk(ITransport transport, ILogger logger, TransportLoggingConfiguration transportLogging)
    {
        this.logger = logger;
        this.transport = new LoggingTransport(transportLogging, transport, logger, new FileSystem());
        gnpChannelFactory = new GnpChannelFactory(new GnpConfiguration(), logger, this.transport);
        connectionCallLock = new ConnectionCallLock(this.transport);
        // Subscribing before Start means that connection events raised during Start, as
        // DeviceConnectorStandIn raises them synchronously, still reach OnEvent.
        subscription = this.transport.DeviceConnectorEvents.Subscribe(OnEvent);
        this.transport.Start();
    }

    /// <summary>
    /// Each device once, when its first connection is found; devices already found are replayed.
    /// </summary>
    public IObservable<IDevice> DeviceAdded => deviceAdded;

    /// <summary>
    /// Works only on devices this class created; any other IDevice fails the cast.
    /// </summary>
    public IDeviceCallLock GetCallLock(IDevice device) => ((Device)device).CallLock;

    private void OnEvent(EventBase message)
    {
        if (message is ConnectionAddedEvent added)
            AddConnection(added);
        else if (message is ConnectionRemovedEvent removed)
            foreach (var device in devices.Values)
                device.Remove(removed.TransportId);
    }

    private void AddConnection(ConnectionAddedEvent added)
    {
        var connection = new Connection(new ConnectionId(added.TransportId));
        var hidChannel = new HidChannel(transport, added.TransportId, added.SupportsGnp);
        var channel = gnpChannelFactory.CreateGnpChannel(added.TransportId, hidChannel, connection);
        var gnpChannel = channel == null
            ? null
            : new DeviceComponentGnpChannel(channel, new GnpAddress(added.GnpAddress), connection);

        var isNew = !devices.TryGetValue(added.DeviceId, out var device);
        if (isNew)
            device = devices[added.DeviceId] = new Device(connectionCallLock, logger);
        device!.Add(connection, gnpChannel);
        // Raised after the Add, so a subscriber already sees the first connection on the new
        // device.
        if (isNew)
            deviceAdded.OnNext(device);
    }

    public void Dispose()
    {
        subscription.Dispose();
        transport.Dispose();
    }
}
