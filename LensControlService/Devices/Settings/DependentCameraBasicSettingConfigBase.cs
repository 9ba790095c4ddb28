using LensControlService.DeviceLibraries;

namespace LensControlService.Devices.Settings;

/// <summary>
/// A dependent camera setting for the basic cameras: the camera setting is renamed on cameras
/// that do not have the dependent setting, and kept under its own name on those that do.
/// </summary>
internal abstract class DependentCameraBasicSettingConfigBase : DependentCameraSettingConfigBase
{
    protected DependentCameraBasicSettingConfigBase(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations)
    {
    }

    protected override bool IsRenamed(bool cameraHasDependentSetting)
    {
        return !cameraHasDependentSetting;
    }
}
