namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A policy document from the cloud: the devices it is for and the company's settings under
/// input.com.valnenex.
/// </summary>
public class C10Policy
{
    public InputSchema Input { get; set; } = new();
    public string? DeviceToUpdateId { get; set; }
    public List<string>? DeviceIds { get; set; }

    public List<string> GetDeviceIds() => DeviceIds?.ToList() ?? [];

    public class InputSchema
    {
        public ComSchema Com { get; set; } = new();
    }

    public class ComSchema
    {
        public ValnenexSchema Valnenex { get; set; } = new();
        public string? DeviceToUpdateId { get; set; }
    }
}

public class ValnenexSchema
{
    public SoftwareUpdateSchema? SoftwareUpdate { get; set; }
}

/// <summary>
/// The software-update policy; its values come as strings.
/// </summary>
public class SoftwareUpdateSchema
{
    public string? ArchiveUrl { get; set; }
    public string? Rules { get; set; }
    public PolicySchema Policy { get; set; } = new();

    public class PolicySchema
    {
        public string? UseLatest { get; set; }
        public string? Version { get; set; }
        public string? DisableSoftwareUpdate { get; set; }
        public string? AllowFirmwarePostponeTimes { get; set; }
        public string? AllowUpdatePostponeTimes { get; set; }
        public SoftwareUpgradeAutoSchema? SoftwareUpgradeAuto { get; set; }
        public SteppedUpgradeSchema? SteppedUpgrade { get; set; }
    }

    public class SoftwareUpgradeAutoSchema
    {
        public TimeFrameSchema? TimeFrame { get; set; }
    }

    public class TimeFrameSchema
    {
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }
        public string? CheckInterval { get; set; }
    }

    public class SteppedUpgradeSchema
    {
        public List<string>? SteppedVersionsList { get; set; }
        public string? IsExplicitTarget { get; set; }
    }
}
