/*
 * Holds one application's launch settings and start-mode flags, plus the process and session ids
 * recorded when it runs or is detected.
 */
namespace LensControlService.MtrSettings.Monitor;

public class AppDetails
{
    public string FileName { get; set; }
    public string FileLocation { get; set; }
    public string Arguments { get; set; }
    public string Manufacturer { get; set; }
    public int ProcessId { get; set; }
    public int SessionId { get; set; }
    public string OriginalFileName { get; set; }
    public ApplicationStartMode StartMode { get; set; }
}
