/*
 * Exposes one connection's HID traffic as a channel. Reports picks, out of the transport's shared
 * event stream, the HidReportEvents whose TransportId matches this connection. WriteReport sends a
 * report out wrapped in a WriteHidReportAction for the same id.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.Comm;

internal interface IHidChannel
{
    bool SupportsGnp { get; }
    IObservable<byte[]> Reports { get; }
    void WriteReport(byte[] report);
}

/// <summary>
/// The HID reports of one connection, carried by the transport.
/// </summary>
internal class HidChannel(ITransport transport, string transportId, bool supportsGnp) : IHidChannel
{
    public bool SupportsGnp => supportsGnp;

    public IObservable<byte[]> Reports => transport.DeviceConnectorEvents
        .OfType<HidReportEvent>()
        .Where(e => e.TransportId == transportId)
        .Select(e => e.Report);

    public void WriteReport(byte[] report) => transport.WriteAction(new WriteHidReportAction(transportId, report));
}
