namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The head of every message from the cloud: its name selects the handler, the frame id pairs a
/// reply with it.
/// </summary>
public record IncomingLensMessage
{
    public string Name { get; init; } = string.Empty;
    public string FrameId { get; init; } = string.Empty;
    public ResponseStatus? Status { get; init; }
}

/// <summary>
/// A cloud command or answer with the payload fields that the commands use.
/// </summary>
public record UniversalLensMessage : IncomingLensMessage
{
    public UniversalLensPayload Payload { get; init; } = new();
}

public record UniversalLensPayload
{
    public string LinkedDeviceId { get; init; } = string.Empty;
    public bool IsOnboarded { get; init; }
    public string OnboardingCode { get; init; } = string.Empty;
    public long OnboardingCodeExpiration { get; init; }
    public string OnboardingQrUrl { get; init; } = string.Empty;
    public string OnboardingUrl { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string Attr { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
}

/// <summary>
/// A policy command; its payload is the policy's JSON as a string.
/// </summary>
public record LensDeviceC10PolicyMessage : IncomingLensMessage
{
    public string Payload { get; init; } = string.Empty;
}
