namespace LensControlService.DeviceLibraries;

/// <summary>
/// How long an equal notification is held back after one went through; zero lets all through.
/// </summary>
public class NotificationDebouncerSettings
{
    public int DebounceIntervalMilliseconds { get; set; } = 1000;
}
