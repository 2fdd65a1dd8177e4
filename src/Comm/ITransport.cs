using System;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.Comm;

/// <summary>
/// The link to the DeviceConnector, which owns the devices: its events in, actions out.
/// </summary>
public interface ITransport : IDisposable
{
    event EventHandler? FatalError;
    IObservable<EventBase> DeviceConnectorEvents { get; }
    void Start();
    void WriteAction(ActionBase action);
}
