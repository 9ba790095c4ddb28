namespace LensControlService.Devices.Helpers;

/// <summary>
/// Outcome of looking up the languages a firmware version supports, with the PID and firmware
/// version the lookup was made for.
/// </summary>
internal record PossibleLanguagesTaskResult
{
    public PossibleLanguagesTaskStatus Status { get; init; }

    /// <summary>
    /// Gets the supported language ids; empty unless the lookup succeeded.
    /// </summary>
    public List<string> PossibleLanguageIds { get; init; } = [];

    public string FirmwareVersionUsedInRequest { get; init; } = string.Empty;

    public string PidUsedInRequest { get; init; } = string.Empty;
}
