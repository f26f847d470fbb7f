using System.Globalization;
using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Writes the agent's log to a file, one line an entry, from any thread. Once the file has run for half of
/// <see cref="Keep"/> it moves to <c>&lt;file&gt;.1</c> (replacing the one before) and a new file starts, so the
/// two together hold about the last <see cref="Keep"/>: what "Send Diagnostics…" sends.
/// </summary>
public sealed class FileLoggerProvider(string path, LogLevel minimumLevel) : ILoggerProvider
{
    private readonly Lock _lock = new();
    private readonly LogLevel _minimum = minimumLevel;
    private StreamWriter? _writer;
    private DateTimeOffset _started;

    public TimeSpan Keep { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Swapped by the tests.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        var now = Now();
        // The line is formatted outside the lock, so formatting a long exception never holds up
        // other threads.
        var line = $"{now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)} {Level(level)} {category}: {message}"
                   + (exception is null ? "" : Environment.NewLine + exception);
        using (_lock.EnterScope())
        {
            try
            {
                if (_writer is null) Open(now);
                // Checked before every write, timed from the file's first entry. With the default
                // Keep of 7 days, a file rotates once it spans 3.5 days, so the live file and .1
                // together hold about 7 days.
                if (now - _started >= Keep / 2)
                {
                    _writer!.Dispose();
                    File.Move(path, path + ".1", overwrite: true);
                    Open(now);
                }
                _writer!.WriteLine(line);
            }
            // a log that can't be written must not stop the agent
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { _writer?.Dispose(); } catch (IOException) { }   // closes the file even when its last bytes can't go
                // With the writer cleared, the next Write calls Open again, so logging resumes
                // once the file can be written.
                _writer = null;
            }
        }
    }

    /// <summary>Opens the file for appending; a file left from before counts from its first entry.</summary>
    private void Open(DateTimeOffset now)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _started = now;
        if (File.Exists(path))
        {
            using var reader = new StreamReader(PathUtil.OpenShared(path, 4096, FileOptions.None));
            // The format used in Write gives a timestamp of exactly 24 characters. If the first
            // line does not parse, _started stays at now, so the file runs a full half-Keep from
            // this open.
            if (reader.ReadLine() is { Length: >= 24 } first && DateTimeOffset.TryParse(first[..24], CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at))
                _started = at;
        }
        // AutoFlush sends each line to disk without waiting for Dispose. The share flags let other
        // readers open the file while it is held.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            { AutoFlush = true };
    }

    private static string Level(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRACE", LogLevel.Debug => "DEBUG", LogLevel.Information => "INFO ",
        LogLevel.Warning => "WARN ", LogLevel.Error => "ERROR", _ => "CRIT ",
    };

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// The explicit None check drops entries logged at None even when the minimum is None.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
