using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The stages of a firmware update that clients are told of. The execution parts and the device
/// parts name the same stage differently; those names share a value.
/// </summary>
public enum DfuStatus
{
    NotScheduled,
    Scheduled,
    Preparing = Scheduled,
    Scheduled_started,
    Starting = Scheduled_started,
    Executing,
    Running = Executing,
    Releasing,
    Succeeded,
    Complete = Succeeded,
    Completed = Succeeded,
    ExecutionFinished = Succeeded,
    Failed,
    ExecutionFailed = Failed,
    Canceled,
    Ready,
    Downloading,
    DfuStatusNew,
    DfuStatusIrelandNotAvailable,
    DfuStatusDecline,
    DfuStatusWaitAutoRetry,
    Started_By_Device
}

/// <summary>
/// Why a firmware update did not start.
/// </summary>
public enum DfuFailedToStartEvents
{
    None,
    Unknown,
    DeviceNotFound,
    DeviceInUseOrNotFound,
    AlreadyScheduled,
    PreparationError,
    NotEnoughBattery,
    FirmwareDownloadFail,
    DeviceAlreadyHasFirmware
}

public enum DfuFailedInProcessEvents
{
    Unknown
}

/// <summary>
/// What a scheduled firmware update installs.
/// </summary>
public enum DfuExecutionType
{
    Standard,
    MdmConfig,
    UseLatest,
    LatestFirmware = UseLatest,
    DfuExecutionTypeNewestAvailable = UseLatest,
    Targeted,
    SpecificFirmware = Targeted,
    DfuExecutionTypeExplicit = Targeted,
    DfuToTargetVersion,
    CD,
    CheckNow
}

public enum DownloadStatus
{
    NotStarted,
    Started,
    DownloadInProgress,
    Finished,
    Skipped,
    Canceled,
    Failed
}

public enum SoftwareUpdateStatus
{
    Downloading,
    Installing,
    Failure
}

public enum SoftwareUpdateErrorReason
{
    MaxFailedAttemptsReached,
    DownloadUrlNotFound,
    DownloadFailure,
    DownloadTimeout,
    InstallError
}

/// <summary>
/// The firmware versions the catalog offers for a device.
/// </summary>
public record AvailableDeviceFirmware
{
    public string DeviceId { get; init; } = string.Empty;
    public List<Firmware> FirmwareList { get; init; } = [];
    public string NewestFirmwareVersion { get; init; } = string.Empty;
}

public record Firmware
{
    public Firmware()
    {
    }

    public Firmware(FirmwareInfo info)
    {
        Id = info.Id;
        Version = info.Version;
        Url = info.Url;
        ReleaseNotes = info.ReleaseNotes;
    }

    public string? Id { get; init; }
    public string? Version { get; init; }
    public string? Url { get; init; }
    public string? ReleaseNotes { get; init; }
}
