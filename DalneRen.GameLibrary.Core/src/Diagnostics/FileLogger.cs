/*
 * Writes log entries as text lines to one file per UTC day, buffering them in memory and appending
 * them in batches. Log formats an entry before taking the lock and appends it under the lock. It
 * flushes when the entry is Error or higher, 64 entries are pending, or the buffer age has passed
 * since the last flush; a timer, Flush and Dispose also drain the buffer. The buffer, counters and
 * current file are only touched under one lock, which FlushLocked expects to be held.
 */
using System.Globalization;
using System.Text;
using Lock = System.Threading.Lock;

namespace DalneRen.GameLibrary.Core.Diagnostics;

public sealed class FileLogger : ILogger, IDisposable
{
    public static readonly TimeSpan MaxBufferAge = TimeSpan.FromSeconds(5);

    private const int MaxBufferedEntries = 64;

    private readonly string _directory;
    private readonly int _retentionDays;
    private readonly LogLevel _minimumLevel;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _maxBufferAge;
    private readonly Timer? _flushTimer;
    private readonly Lock _gate = new();
    private readonly StringBuilder _buffer = new();

    private string? _currentFilePath;
    private DateOnly _currentDate;
    private int _bufferedEntries;
    private DateTimeOffset _lastFlush;
    private bool _disposed;

    public FileLogger(
        string directory,
        int retentionDays = 7,
        LogLevel minimumLevel = LogLevel.Info,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? maxBufferAge = null)
    {
        _directory = directory;
        _retentionDays = retentionDays;
        _minimumLevel = minimumLevel;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _maxBufferAge = maxBufferAge ?? MaxBufferAge;
        // The age clock starts at construction, so the first age-triggered flush comes once
        // maxBufferAge has passed since the logger was created.
        _lastFlush = _clock();

        Directory.CreateDirectory(_directory);
        PurgeOldFiles();

        // The timer is callback-based rather than a loop task, so entries only
        // buffered in memory still make it to disk when the process is idle.
        if (_maxBufferAge > TimeSpan.Zero)
        {
            // Due time and period both equal the buffer age, so pending entries reach disk within
            // about one period even when Log is not called again. With a zero age no timer exists,
            // but the age test in Log is then always true for a non-decreasing clock, so each
            // entry flushes as soon as it is logged.
            _flushTimer = new Timer(
                static state => ((FileLogger)state!).OnFlushTick(),
                this,
                _maxBufferAge,
                _maxBufferAge);
        }
    }

    private void OnFlushTick()
    {
        using Lock.Scope scope = _gate.EnterScope();

        // The tick runs on a thread-pool thread, and it writes nothing after Dispose or when no
        // entries are pending.
        if (_disposed || _buffer.Length == 0)
        {
            return;
        }

        FlushLocked(_clock());
    }

    /// <summary>
    /// Tag written into every entry while set, for correlating entries across components.
    /// </summary>
    public string? SessionId { get; set; }

    public string CurrentFilePath
    {
        get
        {
            using Lock.Scope scope = _gate.EnterScope();

            DateTimeOffset now = _clock();
            // The path comes from the clock's current UTC date rather than from the file last
            // written, so after a day change it names the new day's file even before anything has
            // been flushed there.
            return ResolveFilePath(DateOnly.FromDateTime(now.UtcDateTime));
        }
    }

    public void Log(LogLevel level, string category, string message, Exception? exception = null)
    {
        if (level < _minimumLevel || _disposed)
        {
            return;
        }

        DateTimeOffset now = _clock();
        string line = Format(now, level, category, message, exception);

        using Lock.Scope scope = _gate.EnterScope();

        _buffer.AppendLine(line);
        _bufferedEntries++;

        bool shouldFlush = _disposed
            || level >= LogLevel.Error
            || _bufferedEntries >= MaxBufferedEntries
            || (now - _lastFlush) >= _maxBufferAge;

        if (shouldFlush)
        {
            FlushLocked(now);
        }
    }

    public void Flush()
    {
        using Lock.Scope scope = _gate.EnterScope();
        FlushLocked(_clock());
    }

    private string Format(DateTimeOffset timestamp, LogLevel level, string category, string message, Exception? exception)
    {
        StringBuilder builder = new(160);

        builder.Append(timestamp.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        builder.Append(" [").Append(LevelTag(level)).Append("] ");
        builder.Append(category.PadRight(10)).Append(' ');

        string? session = SessionId;

        if (!string.IsNullOrEmpty(session))
        {
            builder.Append('{').Append(session).Append("} ");
        }

        builder.Append(Sanitize(message));

        if (exception is not null)
        {
            builder.Append(" | ").Append(Sanitize(Hresult.Describe(exception)));

            if (level >= LogLevel.Error)
            {
                // The stack trace is added only at Error and above, unsanitized, on the lines
                // after the entry.
                string? stack = exception.StackTrace;

                if (!string.IsNullOrEmpty(stack))
                {
                    builder.AppendLine();
                    builder.Append(stack);
                }
            }
        }

        return builder.ToString();
    }

    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Debug   => "DBG",
        LogLevel.Info    => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error   => "ERR",
        _ => "???"
    };

    // An embedded CR or LF would split one entry and corrupt the grep-friendly
    // one-line-per-entry contract for every entry that follows it.
    private static string Sanitize(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Writes whatever is pending to the current day's file. Called with the gate held.
    /// </summary>
    private void FlushLocked(DateTimeOffset now)
    {
        if (_buffer.Length == 0)
        {
            return;
        }

        DateOnly today = DateOnly.FromDateTime(now.UtcDateTime);

        // The file is chosen by the flush time, not by each entry's timestamp. Entries buffered
        // just before UTC midnight and flushed after it therefore land in the next day's file.
        if (_currentFilePath is null || today != _currentDate)
        {
            _currentDate = today;
            _currentFilePath = ResolveFilePath(today);
        }

        try
        {
            File.AppendAllText(_currentFilePath, _buffer.ToString(), Encoding.UTF8);
        }
        catch (Exception)
        {
            // Logging must never take the recorder down (disk full, file locked).
            // Swallowed deliberately; the buffer is cleared either way so we do not
            // grow unbounded while retrying a dead file.
        }
        finally
        {
            _buffer.Clear();
            _bufferedEntries = 0;
            // Resetting _lastFlush restarts the age window for the next batch.
            _lastFlush = now;
        }
    }

    private string ResolveFilePath(DateOnly date) =>
        Path.Combine(_directory, $"recorder-{date:yyyy-MM-dd}.log");

    private void PurgeOldFiles()
    {
        try
        {
            // With 7 retention days the cutoff is seven days before today. A file dated exactly on
            // the cutoff is kept and one dated a day earlier is deleted, because the test is
            // strictly less than.
            DateOnly cutoff = DateOnly.FromDateTime(_clock().UtcDateTime).AddDays(-_retentionDays);

            foreach (string path in Directory.EnumerateFiles(_directory, "recorder-*.log"))
            {
                string name = Path.GetFileNameWithoutExtension(path);

                if (name.Length < "recorder-yyyy-MM-dd".Length)
                {
                    continue;
                }

                // The date is taken from the last 10 characters of the name, and files whose tail
                // does not parse as yyyy-MM-dd are left in place.
                string datePart = name[^10..];

                if (DateOnly.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day) && day < cutoff)
                {
                    File.Delete(path);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The timer is stopped before the final flush, which runs under the same lock as any tick.
        // _disposed is set only after that flush, and later Log calls return without buffering.
        _flushTimer?.Dispose();
        using Lock.Scope scope = _gate.EnterScope();
        FlushLocked(_clock());
        _disposed = true;
    }
}
