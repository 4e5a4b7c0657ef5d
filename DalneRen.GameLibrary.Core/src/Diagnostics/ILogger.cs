/*
 * Defines the logging contract: four ordered severity levels, a sink with Log and Flush, per-level
 * extension shortcuts, and two sinks that write nothing to disk, one discarding entries and one
 * keeping them in memory.
 */
namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// The numeric order matters because loggers compare levels with &lt; and &gt;=, so FileLogger
/// drops entries below its minimum and flushes at once for Error.
/// </summary>
public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3
}

/// <summary>
/// Minimal diagnostic sink.
/// </summary>
public interface ILogger
{
    void Log(LogLevel level, string category, string message, Exception? exception = null);

    void Flush();
}

public static class LoggerExtensions
{
    /// <summary>
    /// Debug and Info take no exception; only Warning and Error pass one through to Log.
    /// </summary>
    public static void Debug(this ILogger logger, string category, string message) => logger.Log(LogLevel.Debug, category, message);

    public static void Info(this ILogger logger, string category, string message) => logger.Log(LogLevel.Info, category, message);

    public static void Warning(this ILogger logger, string category, string message, Exception? exception = null) => logger.Log(LogLevel.Warning, category, message, exception);

    public static void Error(this ILogger logger, string category, string message, Exception? exception = null) => logger.Log(LogLevel.Error, category, message, exception);
}

/// <summary>
/// Discards everything. Used when a component is constructed without a sink.
/// </summary>
public sealed class NullLogger : ILogger
{
    public static readonly NullLogger Instance = new();

    /// <summary>
    /// The private constructor keeps Instance the only NullLogger.
    /// </summary>
    private NullLogger()
    {
    }

    public void Log(LogLevel level, string category, string message, Exception? exception = null)
    {
    }

    public void Flush()
    {
    }
}

/// <summary>
/// Captures entries in memory so callers can inspect exactly what a component logged.
/// </summary>
public sealed class ListLogger : ILogger
{
    private readonly List<(LogLevel Level, string Category, string Message, Exception? Exception)> _entries = [];
    private readonly Lock _gate = new();

    public IReadOnlyList<(LogLevel Level, string Category, string Message, Exception? Exception)> Entries
    {
        get
        {
            using Lock.Scope scope = _gate.EnterScope();
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep logging.
            return _entries.ToList();
        }
    }

    public int FlushCount { get; private set; }

    public void Log(LogLevel level, string category, string message, Exception? exception = null)
    {
        using Lock.Scope scope = _gate.EnterScope();
        _entries.Add((level, category, message, exception));
    }

    public void Flush()
    {
        using Lock.Scope scope = _gate.EnterScope();
        FlushCount++;
    }
}
