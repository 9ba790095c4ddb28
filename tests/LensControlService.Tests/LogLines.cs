/*
 * Keeps each log message as its formatted text. It serves as both the provider and the one logger
 * for every category, with all levels enabled. Log and Lines share one lock, and Lines returns a
 * copy, so other threads may poll it while logging goes on.
 */
using Microsoft.Extensions.Logging;

namespace LensControlService.Tests;

/// <summary>
/// The host's log lines, formatted.
/// </summary>
public sealed class LogLines : ILoggerProvider, ILogger
{
    private readonly List<string> lines = [];

    public string[] Lines { get { lock (lines) return [.. lines]; } }

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (lines)
            lines.Add(formatter(state, exception));
    }

    public void Dispose()
    {
    }
}
