namespace LensControlService.DfuValidation;

/// <summary>
/// Held while the client registration and the device attach handlers run the overdue-postpone
/// pass, so the two don't run it at once.
/// </summary>
public class LDRegistrationLock;

/// <summary>
/// What the warnings processor keeps of an attached device to find duplicates.
/// </summary>
public class DeviceCacheDfu
{
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public bool IsMultiDevice { get; set; }
}
