using System.Text.Json.Serialization;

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

/// <summary>
/// The sections of a policy. Each settings section is sent to the devices the policy names;
/// mtr goes to the room application and management to telemetry.
/// </summary>
public class ValnenexSchema
{
    public SoftwareUpdateSchema? SoftwareUpdate { get; set; }

    [JsonPropertyName("video")]
    public VideoPolicyUpdates? VideoPolicyUpdates { get; set; }

    [JsonPropertyName("audio")]
    public AudioPolicyUpdates? AudioPolicyUpdates { get; set; }

    [JsonPropertyName("custom")]
    public CustomPolicyUpdates? CustomPolicyUpdates { get; set; }

    [JsonPropertyName("general_settings")]
    public GeneralUpdateSchema? GeneralSettingsPolicyUpdate { get; set; }

    [JsonPropertyName("diagnostics")]
    public DiagnosticsUpdateSchema? DiagnosticsPolicyUpdate { get; set; }

    [JsonPropertyName("call_control")]
    public CallControlUpdate? CallControlUpdates { get; set; }

    [JsonPropertyName("wireless_settings")]
    public WirelessSettingsSchema? WirelessSettingsUpdate { get; set; }

    [JsonPropertyName("mtr")]
    public MtrSchema? MtrUpdate { get; set; }

    [JsonPropertyName("management")]
    public ManagementSchema? ManagementSchema { get; set; }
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
