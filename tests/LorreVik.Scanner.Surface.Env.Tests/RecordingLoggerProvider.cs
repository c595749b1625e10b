/*
 * One object serves as both provider and logger, so every category shares a single Entries list.
 * Warnings filters that list down to warning-level message text.
 */
using Microsoft.Extensions.Logging;

namespace LorreVik.Scanner.Surface.Env.Tests;

/// <summary>Records every log entry so that tests can check the warnings a resolution writes.</summary>
internal sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
{
    public List<(LogLevel Level, string Message)> Entries { get; } = new();

    /// <summary>
    /// Returning this for every category means the category name is not recorded.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// The message is formatted at once; only the level and text are kept, and the event id is
    /// dropped.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Entries.Add((logLevel, formatter(state, exception)));

    /// <summary>
    /// Disposing clears nothing, so Entries stay readable after a service provider that disposes
    /// its logging providers is gone.
    /// </summary>
    public void Dispose()
    {
    }

    public IEnumerable<string> Warnings => Entries.Where(entry => entry.Level == LogLevel.Warning).Select(entry => entry.Message);
}
