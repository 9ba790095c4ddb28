namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// Represents settings related to a silent update, including device and app update overrides.
/// </summary>
/// <remarks>Use this class to configure how silent updates are applied to devices and applications. These
/// settings can be used to override global update preferences for the duration of a silent update
/// operation.</remarks>
internal class SilentUpdateSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether global defaults for devices updates are overridden for a silent software update.
    /// This is used in a silent update scenario so that regardless of individual settings,
    /// we can choose to override that for an all use case where no user interaction is available.
    /// </summary>
    public bool GlobalSilentDevicesUpdateOverride { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether global defaults for app updates are overridden for a silent software update.
    /// This is used in a silent update scenario so that regardless of individual settings,
    /// we can choose to override that for an all use case where no user interaction is available.
    /// </summary>
    public bool GlobalSilentAppUpdateOverride { get; set; }
}
