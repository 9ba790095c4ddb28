namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Where an error reported to clients arose.
/// </summary>
public enum ErrorSource
{
    ValnenexLensControlService,
    Service,
    Device,
    LensMessagingBackgroundService
}

public enum ErrorCode
{
    Unknown,
    OperationFailed,
    Timeout,
    ExceptionWhileWaitingForOperationResult,
    ServiceFailedToReadSetting,
    DeviceFailedToPrepareForUpdate,
    // The cloud messaging's errors (032).
    RegisterRoomFailed,
    IoTConnectionFailed,
    DeviceLost,
    InvalidInit,
    InitPinCodeOnboarding,
    FetchOnboardingMethod,
    LensMessagingReset,
    DBMtrOnboardingStatus,
    MtrOnboardingStatusChange,
    InternalLensMessagingError,
    OutboundLensMessagingError
}
