/*
 * Immutable record of one device policy registration: device, product and frame ids, status and
 * time.
 */
namespace LensControlService.LensMessaging;

internal record RegistrationData
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensProductId { get; init; } = string.Empty;
    public Guid FrameId { get; init; }
    public DevicePolicyRegistrationStatus Status { get; init; }
    public DateTime Timestamp { get; init; }
}
