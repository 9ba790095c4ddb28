/*
 * Shapes the native library's answers, with each derived type adding a Reply for one kind of
 * request. List replies default to empty wrappers, so a missing reply reads as no items, while a
 * single setting's Reply stays null.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll.DataModel;

/// <summary>
/// The native library's answer to a request; the derived types read its reply.
/// </summary>
public class BusResponse
{
    /// <summary>
    /// Defaults to false, so a response without the field counts as failed.
    /// </summary>
    public bool Successful { get; set; }
    public string? ErrorMessage { get; set; }
}

public class BusGetVersionsResponse : BusResponse
{
    public List<BusLibraryVersion> Reply { get; set; } = [];
}

public class BusLibraryVersion
{
    public string? LibraryVersion { get; set; }
}

public class BusListSettingsResponse : BusResponse
{
    public BusSettingsList Reply { get; set; } = new();
}

public class BusSettingsList
{
    public List<Setting> Settings { get; set; } = [];
}

public class BusListGenericSettingsResponse : BusResponse
{
    public BusGenericSettingsList Reply { get; set; } = new();
}

public class BusGenericSettingsList
{
    public List<GenericSetting> GenericSettings { get; set; } = [];
}

public class BusGetSettingResponse : BusResponse
{
    public Setting? Reply { get; set; }
}
