/*
 * Writes each Serilog event as one pipe-separated line of timestamp, level code and rendered
 * message, with any exception appended.
 */
using System.IO;
using Serilog.Events;
using Serilog.Formatting;

namespace CalveBex.Logging;

public class SerilogPipeTextFormatter : ITextFormatter
{
    public void Format(LogEvent logEvent, TextWriter output)
    {
        // Known levels map to four-letter codes. Any other enum value falls back to its
        // upper-cased name.
        string levelStr = logEvent.Level switch
        {
            LogEventLevel.Verbose => "TRCE",
            LogEventLevel.Debug => "DBUG",
            LogEventLevel.Information => "INFO",
            LogEventLevel.Warning => "WARN",
            LogEventLevel.Error => "EROR",
            LogEventLevel.Fatal => "CRIT",
            _ => logEvent.Level.ToString().ToUpperInvariant()
        };

        // The timestamp is converted to UTC with millisecond precision. Render substitutes
        // property values into the template.
        output.Write($"{logEvent.Timestamp.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fff}|{levelStr}|{logEvent.MessageTemplate.Render(logEvent.Properties)}");
        if (logEvent.Exception != null)
        {
            // The exception's ToString usually includes a stack trace, so this entry can span
            // several lines.
            output.Write($" Exception: {logEvent.Exception}");
        }
        output.WriteLine();
    }
}
