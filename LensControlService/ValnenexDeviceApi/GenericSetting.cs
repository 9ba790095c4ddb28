namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// A plain name and value the device library keeps for a device (product id, serial number...).
/// </summary>
public class GenericSetting
{
    public string Name { get; set; } = string.Empty;
    public object? Value { get; set; }
}
