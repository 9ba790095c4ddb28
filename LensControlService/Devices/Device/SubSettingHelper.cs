/*
 * Reads a parent setting and a sub-setting through the given getter. When the parent says so, it
 * marks the sub-setting disabled and adds a Tied status. One overload reads the parent value as a
 * boolean; the other asks a caller predicate.
 */
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Device;

public class SubSettingHelper
{
    public static async Task<Setting?> SetEnabledAndReturnSettingAsync(string parentSettingName, string subSettingName, Func<string, Task<Setting>> getSetting)
    {
        Setting? parentSetting = null;
        try
        {
            // Any failure reading the parent is swallowed and leaves it null, so the sub-setting
            // is returned unchanged. A failure reading the sub-setting still propagates.
            parentSetting = await getSetting(parentSettingName);
        }
        catch
        {
            // ignore, use null for parent if not found
        }

        var subSetting = await getSetting(subSettingName);

        if (parentSetting != null)
        {
            var parsed = bool.TryParse(parentSetting.Value?.ToString(), out var result);
            // A value that does not parse as a boolean, such as null or 5, leaves the sub-setting
            // enabled. Only a parsed false disables it.
            subSetting.Meta.Enabled = !parsed || result;
            if (!subSetting.Meta.Enabled)
            {
                // Union keeps a duplicate Tied entry out of the statuses.
                subSetting.Meta.Statuses = subSetting.Meta.Statuses.Union(new List<SettingStatus> { SettingStatus.Tied });
            }
        }

        return subSetting;
    }

    public static async Task<Setting?> SetEnabledAndReturnSettingAsync(string parentSettingName, string subSettingName, Func<string, Task<Setting>> getSetting, Func<Setting, bool> isSubSettingEnabledBasedOnParent)
    {
        Setting? parentSetting = null;
        try
        {
            parentSetting = await getSetting(parentSettingName);
        }
        catch
        {
            // ignore, use null for parent if not found
        }

        var subSetting = await getSetting(subSettingName);

        if (parentSetting != null)
        {
            subSetting.Meta.Enabled = isSubSettingEnabledBasedOnParent(parentSetting);
            if (!subSetting.Meta.Enabled)
            {
                subSetting.Meta.Statuses = subSetting.Meta.Statuses.Union(new List<SettingStatus> { SettingStatus.Tied });
            }
        }

        return subSetting;
    }
}
