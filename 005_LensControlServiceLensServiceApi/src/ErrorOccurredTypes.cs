namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Where an error reported to clients arose.
/// </summary>
public enum ErrorSource
{
    ValnenexLensControlService,
    Service,
    Device
}

public enum ErrorCode
{
    Unknown,
    OperationFailed,
    Timeout,
    ExceptionWhileWaitingForOperationResult,
    ServiceFailedToReadSetting,
    DeviceFailedToPrepareForUpdate
}
