/*
 * Holds event-log source and log names and a minimum Serilog level, with EventLog as a fixed key
 * string.
 */
using Serilog.Events;

namespace LensControlService.Utilities.ConfigurationOptions;

public class EventLogOptions
{
    public const string EventLog = "EventLog";
    public string SourceName { get; set; }
    public string LogName { get; set; }
    public LogEventLevel MinimumLevel { get; set; }
}
