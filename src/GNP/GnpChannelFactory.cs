/*
 * Assembles a connection's GNP stack from a HID channel: an IO object, a queue guarded by a lock
 * built on the transport, and a channel that uses the configured source address.
 */
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.GNP;

internal class GnpChannelFactory : IGnpChannelFactory
{
    private readonly GnpConfiguration configuration;
    private readonly ILogger logger;
    private readonly ITransport transport;

    public GnpChannelFactory(
        GnpConfiguration configuration,
        ILogger logger,
        ITransport transport)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.transport = transport;
    }

    public IConnectionGnpChannel? CreateGnpChannel(string transportId, IHidChannel hidChannel, IDisconnectMonitor disconnectMonitor)
    {
        var gnpIo = HidGnpIo.Create(hidChannel, transportId, logger);
        // When HidGnpIo.Create yields null, no queue or channel is built and the caller gets null.
        if (gnpIo == null) return null;
    
        var queue = new GnpQueue(gnpIo, new GnpLock(transport), disconnectMonitor, logger);
        // The same gnpIo serves the queue for requests and the channel for its event stream.
        return new ConnectionGnpChannel(configuration.SourceAddress, queue, gnpIo);
    }
}
