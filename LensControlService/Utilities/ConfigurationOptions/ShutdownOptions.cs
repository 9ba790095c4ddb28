namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// The "Shutdown" settings: the command that restarts this machine when the cloud asks.
/// </summary>
public class ShutdownOptions
{
    public string Command { get; set; } = string.Empty;

    public string Arguments { get; set; } = string.Empty;
}
