using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Logs how long the work between its creation and its disposal took, at Trace level unless
/// another is given.
/// </summary>
public sealed class PerformanceLogger : IDisposable
{
    private readonly ILogger logger;
    private readonly string message;
    private readonly LogLevel level;
    private readonly object[] args;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public PerformanceLogger(ILogger logger, string message = "", params object[] args)
        : this(logger, message, LogLevel.Trace, args)
    {
    }

    public PerformanceLogger(ILogger logger, string message, LogLevel level, params object[] args)
    {
        this.logger = logger;
        this.message = message;
        this.level = level;
        this.args = args;
    }

    public void Dispose()
    {
        if (logger.IsEnabled(level))
        {
            logger.Log(level, message + " took {ElapsedMilliseconds} ms", [.. args, stopwatch.ElapsedMilliseconds]);
        }
    }
}

public static class Logger
{
    /// <summary>
    /// Takes line breaks out of a text from outside, so it can't forge log entries.
    /// </summary>
    public static string SanitizeForLogs(string? text) => (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Puts a text on one line, so that JSON read from devices logs as one entry.
    /// </summary>
    public static string RemoveFormatting(string? text) =>
        string.Join(' ', (text ?? string.Empty).Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()));

    /// <summary>
    /// Logs at Trace level only when the text logged under the key changed since the last time.
    /// </summary>
    public static void LogTraceOnChange(this ILogger logger, Dictionary<string, int> hashes, string key, string template, params object[] args)
    {
        var hash = string.Join('|', args).GetHashCode();
        lock (hashes)
        {
            if (hashes.TryGetValue(key, out var previous) && previous == hash)
            {
                return;
            }

            hashes[key] = hash;
        }

        logger.LogTrace(template, args);
    }
}
