using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.Configuration;

internal class GnpConfiguration
{
    public GnpAddress SourceAddress { get; init; } = new(0x01);
}

public class TransportLoggingConfiguration
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Relative paths are taken from the assembly's folder; none means transport.log there.
    /// </summary>
    public string? LogPath { get; init; }
}
