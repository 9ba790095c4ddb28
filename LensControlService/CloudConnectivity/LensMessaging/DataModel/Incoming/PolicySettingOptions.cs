namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The "Camera Movement" values the device library takes; a policy value other than the first
/// one selects the second.
/// </summary>
public static class CameraMovementOptions
{
    public static readonly string[] CameraMovemementOptionsInClockwork = { "Smooth", "Direct" };
}

/// <summary>
/// The "Tracking Speed" values a policy sends (compared ignoring case).
/// </summary>
public static class TrackingSpeedOptions
{
    public const string Slow = "slow";
    public const string Normal = "normal";
    public const string Fast = "fast";
}

/// <summary>
/// The "Frame Size" values a policy sends (compared ignoring case).
/// </summary>
public static class FrameSizeOptions
{
    public const string Tight = "tight";
    public const string Medium = "medium";
    public const string Wide = "wide";
}

/// <summary>
/// The "Anti-flicker (50Hz / 60Hz) solution" values the device library takes; a policy sends "1"
/// for 50 Hz and "0" for 60 Hz.
/// </summary>
public static class AntiFlickerOptions
{
    public const string AF50Hz = "50Hz";
    public const string AF60Hz = "60Hz";
}
