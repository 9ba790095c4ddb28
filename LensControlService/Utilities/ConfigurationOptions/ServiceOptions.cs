namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// The "Service" section: which configuration flavour this installation is.
/// </summary>
public class ServiceOptions
{
    public string ConfigurationFlavor { get; set; } = string.Empty;
}

/// <summary>
/// The "SilentAudio" section: devices whose firmware below MaxVersion updates with silent audio.
/// </summary>
public class SilentAudioOptions
{
    public SilentAudioDeviceData[]? DevicesData { get; set; }
}

public class SilentAudioDeviceData
{
    public string Pid { get; set; } = string.Empty;
    public string MaxVersion { get; set; } = string.Empty;
}
