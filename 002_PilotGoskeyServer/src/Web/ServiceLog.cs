using System.Collections.Concurrent;

namespace PilotGoskeyServer.Web;

/// <summary>Запись журнала службы.</summary>
public sealed record ServiceLogEntry(DateTime TimeUtc, LogLevel Level, string Category, string Message, string? Exception);

/// <summary>Журнал службы в памяти: последние записи с момента запуска, для страницы «Журнал службы».</summary>
public sealed class ServiceLog(TimeProvider time) : ILoggerProvider
{
    private const int Capacity = 2000;

    private readonly ConcurrentQueue<ServiceLogEntry> _entries = new();

    /// <summary>Новые сверху.</summary>
    public IReadOnlyList<ServiceLogEntry> Entries => _entries.Reverse().ToList();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private void Add(LogLevel level, string category, string message, Exception? exception)
    {
        _entries.Enqueue(new ServiceLogEntry(time.GetUtcNow().UtcDateTime, level, category, message, exception?.ToString()));
        // Enqueue and trimming are separate steps, so concurrent logging can briefly push the
        // queue past Capacity. The loop then drops the oldest entries until at most 2000 remain.
        while (_entries.Count > Capacity)
            _entries.TryDequeue(out _);
    }

    private sealed class Logger(ServiceLog log, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is kept. Filtering is left to the logging configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            log.Add(logLevel, category, formatter(state, exception), exception);
    }
}
