using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Builds the service's Serilog pipeline: the rolling file log and the events kept for the API.
/// </summary>
public static class LoggingSetup
{
    /// <summary>How long rolled log files are kept.</summary>
    public static readonly TimeSpan RetainedFileTimeLimit = TimeSpan.FromDays(31);

    /// <summary>
    /// Replaces <see cref="Log.Logger"/>: the file log at <paramref name="logLevel"/> (Debug with
    /// <paramref name="debugLogging"/>) and a <see cref="RemoteLogSink"/> at <paramref name="remoteLogLevel"/>.
    /// </summary>
    public static (LogLevelController, RemoteLogSink) Configure(string logDirectory, string fileName,
        string logLevel, string remoteLogLevel, string serviceVersion, bool debugLogging)
    {
        var levels = new LogLevelController(
            debugLogging ? LogEventLevel.Debug : LogLevelController.Parse(logLevel, LogEventLevel.Information),
            LogLevelController.Parse(remoteLogLevel, LogEventLevel.Warning));
        var sink = new RemoteLogSink();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is((LogEventLevel)Math.Min((int)levels.FileLevel, (int)levels.RemoteLevel))
            .Enrich.FromLogContext()
            .Enrich.WithProperty("ServiceVersion", serviceVersion)
            .WriteTo.File(
                Path.Combine(logDirectory, fileName),
                restrictedToMinimumLevel: levels.FileLevel,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 52428800L,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileTimeLimit: RetainedFileTimeLimit)
            .WriteTo.Sink(sink, levels.RemoteLevel)
            .CreateLogger();

        return (levels, sink);
    }
}

/// <summary>
/// The levels in force: the service's own log file and the events sent to the API.
/// </summary>
public sealed class LogLevelController
{
    public LogLevelController(LogEventLevel fileLevel, LogEventLevel remoteLevel)
    {
        FileLevel = fileLevel;
        RemoteLevel = remoteLevel;
    }

    public LogEventLevel FileLevel { get; }

    public LogEventLevel RemoteLevel { get; }

    /// <summary>The name a level has in appsettings.json, e.g. "Warning".</summary>
    public static string LevelName(LogEventLevel level) => level.ToString();

    internal static LogEventLevel Parse(string? name, LogEventLevel fallback) =>
        Enum.TryParse<LogEventLevel>(name, ignoreCase: true, out var level) ? level : fallback;
}

/// <summary>
/// Keeps the events at or above the remote level (the newest <see cref="Capacity"/>) until the
/// service sends them to the API.
/// </summary>
public sealed class RemoteLogSink : ILogEventSink, IDisposable
{
    private const int Capacity = 1000;
    private static readonly MessageTemplateTextFormatter MessageFormatter = new("{Message:lj}");
    private readonly ConcurrentQueue<RemoteLogEntry> _entries = new();
    private bool _disposed;

    public void Emit(LogEvent logEvent)
    {
        if (_disposed)
        {
            return;
        }

        var message = new StringWriter();
        MessageFormatter.Format(logEvent, message);
        if (logEvent.Exception != null)
        {
            message.Write($": {logEvent.Exception.Message}");
        }

        _entries.Enqueue(new RemoteLogEntry
        {
            Timestamp = logEvent.Timestamp,
            Level = LogLevelController.LevelName(logEvent.Level),
            Message = message.ToString()
        });
        while (_entries.Count > Capacity && _entries.TryDequeue(out _))
        {
            // Drops the oldest events.
        }
    }

    /// <summary>Takes every event kept so far.</summary>
    public List<RemoteLogEntry> Drain()
    {
        var result = new List<RemoteLogEntry>();
        while (_entries.TryDequeue(out var entry))
        {
            result.Add(entry);
        }

        return result;
    }

    public void Dispose()
    {
        _disposed = true;
        _entries.Clear();
    }
}

/// <summary>One log event as the API receives it.</summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public class RemoteLogEntry
{
    public DateTimeOffset Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
