namespace LensControlService.Devices.Helpers;

/// <summary>
/// Builds <see cref="PossibleLanguagesTaskResult"/>s for one PID and firmware version.
/// </summary>
internal class PossibleLanguagesTaskResultBuilder
{
    private readonly string pid;
    private readonly string firmwareVersion;

    public PossibleLanguagesTaskResultBuilder(string pid, string firmwareVersion)
    {
        this.pid = pid ?? string.Empty;
        this.firmwareVersion = firmwareVersion ?? string.Empty;
    }

    /// <summary>
    /// Gets a result with the given status and no language ids.
    /// </summary>
    public PossibleLanguagesTaskResult GetResult(PossibleLanguagesTaskStatus status)
    {
        return new PossibleLanguagesTaskResult
        {
            Status = status,
            FirmwareVersionUsedInRequest = firmwareVersion,
            PidUsedInRequest = pid
        };
    }

    /// <summary>
    /// Gets a successful result with the supported language ids.
    /// </summary>
    public PossibleLanguagesTaskResult GetSuccessfulResult(List<string> possibleLanguageIds)
    {
        return GetResult(PossibleLanguagesTaskStatus.Success) with { PossibleLanguageIds = possibleLanguageIds };
    }
}
