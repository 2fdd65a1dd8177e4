/*
 * Wraps another transport and writes each inbound device-connector event and each outbound action
 * to a file as indented camelCase JSON. Inbound events are captured by a subscription made in the
 * constructor, and outbound actions are logged just before they are forwarded. Nothing is written
 * until Start has set the log path, and a failed write is reported to the logger instead of
 * thrown. Fatal errors from the wrapped transport are re-raised with this wrapper as sender.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Logging;

internal sealed class LoggingTransport : ITransport    
{
    public event EventHandler? FatalError;

    public LoggingTransport(TransportLoggingConfiguration configuration, ITransport transport, ILogger logger, IFileSystem fileSystem)
    {
        this.configuration = configuration;
        this.transport = transport;
        this.logger = logger;
        this.fileSystem = fileSystem;
        // The subscription is made at construction, so events arriving before Start reach
        // TryWriteLog but are skipped because logPath is still null.
        subscription = transport.DeviceConnectorEvents.Subscribe(m => TryWriteLog("in", m));

        transport.FatalError += Transport_FatalError;
    }

    private void Transport_FatalError(object? sender, EventArgs e)
    {
        FatalError?.Invoke(this, EventArgs.Empty);
    }

    public IObservable<EventBase> DeviceConnectorEvents => transport.DeviceConnectorEvents;

    public void Start()
    {
       // The path is set before the inner transport starts, so events raised once it runs already
       // find a path.
       ConfigureLogging();
       transport.Start();
    }

    private void ConfigureLogging()
    {
        logPath = configuration.LogPath;
        if (string.IsNullOrWhiteSpace(logPath))
        {
            // An empty or whitespace path falls back to this file name, which is then resolved
            // relative to the assembly.
            logPath = @"transport.log";
        }
        logPath = fileSystem.GetPathRelativeToAssembly(logPath);
        logger.Write($"Transport logs will be written to {logPath}", LogLevel.Debug);
    }

    public void WriteAction(ActionBase action)
    {
        TryWriteLog("out", action);
        transport.WriteAction(action);
    }

    private void TryWriteLog<T>(string direction, T message)
    {
        // Declared outside the try so the failure report can include whatever JSON was produced;
        // it stays empty if the failure happened before serialization.
        var toJson = string.Empty;
        try
        {
            if(!DoLog)
            {
                return;
            }

            var logEntry = new
            {
                direction,
                message = GetJsonMessage(message),
                timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
            };

            toJson = JsonSerializer.Serialize(logEntry, JsonOptions);
            toJson += Environment.NewLine;

            // The lock is static, so appends from every instance in the process are serialized on
            // one object.
            lock (FileLock)
            {
                fileSystem.AppendAllText(logPath!, toJson);
            }
        }
        catch (Exception ex)
        {
            StringBuilder logFailure = new();
            logFailure.AppendLine("Failed to write transport log:");
            logFailure.AppendLine(toJson);
            logFailure.AppendLine(ex.ToString());
            logger.Write(logFailure.ToString(), LogLevel.Error);
        }
    }

    /// <summary>
    /// Serializes by runtime type so that properties of derived event and action types are
    /// included, then parses the text back into a node so the message nests as a JSON object
    /// instead of an escaped string.
    /// </summary>
    private JsonNode GetJsonMessage<T>(T message)
    {
        //this is done by the DeviceConnector, and we don't have access to the models. We just need to log the raw stuff anyway.
        var messageJson = JsonSerializer.Serialize(message, message!.GetType(), JsonOptions);
        return JsonNode.Parse(messageJson)!;
    }

    /// <summary>
    /// Stops inbound logging and detaches the fatal-error handler before disposing the wrapped
    /// transport.
    /// </summary>
    public void Dispose()
    {
        subscription.Dispose();
        transport.FatalError -= Transport_FatalError;
        transport.Dispose();
    }

    /// <summary>
    /// Logging needs both the enabled flag and a path, and only ConfigureLogging sets the path.
    /// </summary>
    private bool DoLog => configuration.Enabled && logPath != null;
    private static readonly object FileLock = new object();
    private readonly TransportLoggingConfiguration configuration;
    private readonly ITransport transport;
    private readonly ILogger logger;
    private readonly IFileSystem fileSystem;
    private readonly IDisposable subscription;
    private string? logPath;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
