/*
 * Shapes the requests sent to the native library. The setting requests hide the base Params with
 * new to give it a setting's parameter type, so code holding them as BusRequest sees only the base
 * Params. The call control requests instead add a Payload or an AERSSetting beside it.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;

/// <summary>
/// A JSON request to the native library: a method (LIST, GET, SET, POST) on a resource of a device.
/// </summary>
public class BusRequest
{
    public string Method { get; set; } = string.Empty;
    public int RequestId { get; set; }
    public string? DeviceId { get; set; }
    public string ResourceId { get; set; } = string.Empty;
    public BusRequestParams? Params { get; set; }
}

public class BusRequestParams
{
    public bool GetValues { get; set; }
}

public class BusGetSettingRequest : BusRequest
{
    public new BusGetSettingParams? Params { get; set; }
}

public class BusGetSettingParams
{
    public string Name { get; set; } = string.Empty;
}

public class BusSetSettingRequest : BusRequest
{
    public new BusSetSettingParams? Params { get; set; }
}

public class BusSetSettingParams
{
    public string Name { get; set; } = string.Empty;
    public bool AutoMode { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json writes it by its runtime type; ValueCompound carries
    /// compound values beside it.
    /// </summary>
    public object? Value { get; set; }
    public IEnumerable<BusListSettingsValueCompound>? ValueCompound { get; set; }
}

public class BusCallControlSetPrimaryDevice : BusRequest
{
    public BusSetPrimaryDevice? Payload { get; set; }
}

public class BusSetPrimaryDevice
{
    public string DeviceId { get; set; } = string.Empty;
}

public class BusCallControlAERSEventSetting : BusRequest
{
    public BusAERSEventSetting? AERSSetting { get; set; }
}
