using LensControlService.Utilities;

namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// What the device library says of a setting: its type ("bool", "int", "string", "enum",
/// "compound", "structArray"), its possible values and whether it is shown and can be changed.
/// </summary>
public record BusListSettingsMetadata
{
    public string Type { get; init; } = string.Empty;
    public BusListSettingsMetadataCompound[]? Compound { get; init; }
    public List<string> PossibleValues { get; init; } = [];
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public bool ReadOnly { get; init; }
    public IEnumerable<SettingStatus> Statuses { get; set; } = [];
}

/// <summary>
/// One child of a compound setting.
/// </summary>
public record BusListSettingsMetadataCompound
{
    public string? Name { get; init; }
    public string? Type { get; init; }
    public bool? IsReadable { get; init; }
}
