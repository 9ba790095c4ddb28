namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The value of one child of a compound setting.
/// </summary>
public record BusListSettingsValueCompound
{
    public string Name { get; init; } = string.Empty;
    public string? Type { get; init; }
    public object? Value { get; init; }
    public string? ValueString { get; init; }
    public string? ValueEnum { get; init; }
    public bool? ValueBool { get; init; }
    public long? ValueInt { get; init; }
}
