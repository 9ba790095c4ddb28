namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The stages of a firmware update that clients are told of.
/// </summary>
public enum DfuStatus
{
    NotScheduled,
    Scheduled,
    Preparing,
    Starting,
    Running,
    Releasing,
    Succeeded,
    Failed
}

public enum DfuFailedToStartEvents
{
    None,
    Unknown
}

/// <summary>
/// What a scheduled firmware update installs.
/// </summary>
public enum DfuExecutionType
{
    Standard,
    MdmConfig
}
