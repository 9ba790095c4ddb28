namespace LensControlService.Devices.Configuration;

/// <summary>
/// LENS options class for device id generation.
/// </summary>
public class LensDeviceIdOptions
{
    /// <summary>
    /// Options section name.
    /// </summary>
    public const string OptionsSection = "Lens:DeviceIdOptions";

    /// <summary>
    /// Gets or sets max number of retries to get new device id.
    /// </summary>
    public int LensDeviceIdRetryMax { get; set; }

    /// <summary>
    /// Gets or sets initial delay (in milliseconds) before retrying to get new device id.
    /// </summary>
    public int LensDeviceIdRetryInitialDelayMs { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to use cloud support data or not when it can be suppressed by Hp.Lens.DeviceId.SkipCloudSupport registry key.
    /// </summary>
    public bool CloudSupportData { get; set; }
}
