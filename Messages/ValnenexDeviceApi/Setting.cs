namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// A device setting as the device library reports it. The value stands in the typed field that
/// the metadata type names and is mirrored in Value.
/// </summary>
public record Setting
{
    public string Name { get; init; } = string.Empty;
    public object? Value { get; init; }
    public long? ValueInt { get; init; }
    public bool? ValueBool { get; init; }
    public string? ValueString { get; init; }
    public string? ValueEnum { get; init; }
    public List<BusListSettingsValueCompound>? ValueCompound { get; init; }
    public BusListSettingsValueCompound[][]? ValueStructArray { get; init; }
    public bool AutoMode { get; init; }
    public BusListSettingsMetadata? Meta { get; init; }
}
