/*
 * Pairs a numeric log level with a path that defaults to empty.
 */
namespace LensControlService.Utilities.DeviceStructures;

public class Log
{
    public int LogLevel { get; set; }

    public string Path { get; set; } = string.Empty;
}
