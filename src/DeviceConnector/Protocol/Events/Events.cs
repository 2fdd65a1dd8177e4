/*
 * Messages from the DeviceConnector, each tagged with its connection's TransportId;
 * ConnectionAddedEvent also names the owning device and its GNP support and address.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

public abstract record EventBase(string TransportId);

public record ConnectionAddedEvent(string TransportId, string DeviceId, bool SupportsGnp, byte GnpAddress)
    : EventBase(TransportId);

public record ConnectionRemovedEvent(string TransportId) : EventBase(TransportId);

public record HidReportEvent(string TransportId, byte[] Report) : EventBase(TransportId);

public record CallLockEvent(string TransportId, bool Acquired) : EventBase(TransportId);
