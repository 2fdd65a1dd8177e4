/*
 * Defines the exception types raised for GNP protocol failures, all deriving from DeviceException
 * through GnpException. Nack replies are turned into typed exceptions by NackException.Create,
 * which picks a subclass from the nack subcommand so callers can catch specific cases. Missed
 * replies become NoReplyException and bad payloads InvalidPayloadException.
 */
using System;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.GNP;

internal abstract class GnpException : DeviceException
{
    protected GnpException(string message)
        : base(message)
    {
    }

    protected GnpException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

internal class InvalidPayloadException : GnpException
{
    internal InvalidPayloadException(string reason)
        : base("Invalid GNP payload. " + reason)
    {
    }

    internal InvalidPayloadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal class NackException : GnpException
{
    public NackSubcommand SubCommand { get; }

    /// <summary>
    /// When no message is given, the text names the subcommand; for example, BadState gives "Got
    /// Nack response. Reason: BadState.".
    /// </summary>
    protected NackException(NackSubcommand nackSubCommand, string? message = null)
        : base(message ?? $"Got Nack response. Reason: {nackSubCommand}.")
    {
        SubCommand = nackSubCommand;
    }

    /// <summary>
    /// This constructor leaves SubCommand at the default value of NackSubcommand, so catch filters
    /// on SubCommand see that value.
    /// </summary>
    protected NackException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// UnknownCmd and UnknownSubCmd both map to UnsupportedRequestException, while any other
    /// unlisted subcommand, AccessDenied among them, gets a plain NackException carrying that
    /// subcommand.
    /// </summary>
    public static NackException Create(NackSubcommand nack, string? message = null)
    {
        return nack switch
        {
            NackSubcommand.BadState => new BadStateException(message),
            NackSubcommand.IllegalParam => new IllegalParamException(message),
            NackSubcommand.UnknownCmd => new UnsupportedRequestException(nack, message),
            NackSubcommand.UnknownSubCmd => new UnsupportedRequestException(nack, message),
            _ => new NackException(nack, message)
        };
    }
}

internal class NoReplyException : GnpException
{
    private static string MakeMessage(GnpCommand cmd, GnpSubCommand subCmd, TimeSpan timeout)
    {
        // TotalMilliseconds prints the timeout in milliseconds, so a 2.5 second timeout reads as
        // 2500 ms.
        return $"No GNP reply to request {cmd}-{subCmd} received within {timeout.TotalMilliseconds} ms.";
    }

    internal NoReplyException(
        GnpCommand command,
        GnpSubCommand subCommand,
        TimeSpan timeout) : base(MakeMessage(command, subCommand, timeout))
    {
    }

    protected NoReplyException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal sealed class BadStateException : NackException
{
    internal BadStateException(string? message = null)
        : base(NackSubcommand.BadState, message)
    {
    }

    internal BadStateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal sealed class IllegalParamException : NackException
{
    internal IllegalParamException(string? message = null)
        : base(NackSubcommand.IllegalParam, message)
    {
    }

    internal IllegalParamException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal sealed class UnsupportedRequestException : NackException
{
    /// <summary>
    /// Supplies its own default text, so the base's "Got Nack response" message never applies here,
    /// while SubCommand still records which of the two unknown cases occurred.
    /// </summary>
    internal UnsupportedRequestException(NackSubcommand nack, string? message = null)
        : base(nack, message ?? "The device doesn't implement this feature")
    {
    }

    internal UnsupportedRequestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
