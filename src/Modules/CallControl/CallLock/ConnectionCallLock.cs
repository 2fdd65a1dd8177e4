using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.CallControl.CallLock;

/// <summary>
/// Asks the DeviceConnector for one connection's call lock; its answer is the first CallLockEvent of
/// that connection.
/// </summary>
internal class ConnectionCallLock(ITransport transport) : IConnectionCallLock
{
    public IObservable<CallLockEvent> TryTakeCallLock(string transportId) => transport.DeviceConnectorEvents
        .OfType<CallLockEvent>()
        .Where(e => e.TransportId == transportId)
        .Take(1)
        .SubscribeThen(() => transport.WriteAction(new TakeCallLockAction(transportId)));

    public void ReleaseCallLock(string transportId) => transport.WriteAction(new ReleaseCallLockAction(transportId));
}
