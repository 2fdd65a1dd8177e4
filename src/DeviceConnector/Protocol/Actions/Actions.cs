/*
 * Requests the SDK sends to the DeviceConnector; each names the connection it targets by
 * TransportId.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

public abstract record ActionBase(string TransportId);

public record WriteHidReportAction(string TransportId, byte[] Report) : ActionBase(TransportId);

public record TakeCallLockAction(string TransportId) : ActionBase(TransportId);

public record ReleaseCallLockAction(string TransportId) : ActionBase(TransportId);
