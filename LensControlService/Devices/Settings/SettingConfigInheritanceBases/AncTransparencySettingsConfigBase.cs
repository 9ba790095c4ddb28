using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

/// <summary>
/// Derived views of the ANC and transparency mode settings. A mode with two possible values is
/// shown as a bool named "{mode} Bool"; a mode with more is shown as "{mode} Advanced", which
/// reads "Off" while the "ANC Transparency State" says another mode is active. The state's value
/// that makes a mode active is its active name, e.g. "Anc Mode Active".
/// </summary>
internal abstract class AncTransparencySettingsConfigBase : SettingConfigBase
{
    private const string AncTransparencyStateSettingName = "ANC Transparency State";
    private const string BoolVersionSuffix = " Bool";
    private const string AdvancedVersionSuffix = " Advanced";

    private readonly IDeviceOperations deviceOperations;
    private readonly string? activeName;

    protected AncTransparencySettingsConfigBase(string settingName, IDeviceOperations deviceOperations, string? activeName = null)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.activeName = activeName;
    }

    /// <summary>
    /// Gets the bool view of a two-value mode, with the ANC/transparency state read from the
    /// device; null when the mode does not have exactly these two values.
    /// </summary>
    protected Setting? TryConvertingToBoolVersion(Setting setting, IAttachedDevice device, bool isActiveWithoutState, string trueValue, string falseValue)
    {
        if (!HasPossibleValues(setting, trueValue, falseValue))
        {
            return null;
        }

        return TryConvertingToBoolVersion(setting, ReadAncTransparencyState(device), activeName ?? string.Empty, isActiveWithoutState, trueValue, falseValue);
    }

    /// <summary>
    /// Gets the bool view of a two-value mode: true when the mode is at its true value and is the
    /// active one. Without a state the mode counts as active when isActiveWithoutState is set.
    /// Null when the mode does not have exactly these two values.
    /// </summary>
    protected Setting? TryConvertingToBoolVersion(Setting setting, string? ancTransparencyState, string activeName, bool isActiveWithoutState, string trueValue, string falseValue)
    {
        if (!HasPossibleValues(setting, trueValue, falseValue))
        {
            return null;
        }

        bool isActive = ancTransparencyState is null ? isActiveWithoutState : ancTransparencyState == activeName;
        bool value = isActive && GetModeValue(setting) == trueValue;

        return setting with
        {
            Name = setting.Name + BoolVersionSuffix,
            Value = value,
            ValueBool = value,
            ValueEnum = null,
            Meta = setting.Meta! with
            {
                Type = "bool",
                PossibleValues = []
            }
        };
    }

    /// <summary>
    /// Gets the advanced view of a mode with more than two values; the state is read from the
    /// device when not given. The view has the mode's value while the mode is active, or when
    /// there is no state, and "Off" otherwise. Null for other modes.
    /// </summary>
    protected Setting? TrySwitchingToAdvancedMode(Setting setting, IAttachedDevice device, string? ancTransparencyState = null, string? activeName = null)
    {
        if (setting?.Meta is null || setting.Meta.PossibleValues.Count <= 2)
        {
            return null;
        }

        ancTransparencyState ??= ReadAncTransparencyState(device);
        activeName ??= this.activeName;
        bool isActive = ancTransparencyState is null || ancTransparencyState == activeName;
        string? value = isActive ? GetModeValue(setting) : SettingsConstants.OffSettingValue;

        return setting with
        {
            Name = setting.Name + AdvancedVersionSuffix,
            Value = value,
            ValueEnum = value,
            Meta = setting.Meta with { }
        };
    }

    /// <summary>
    /// Turns a request for the bool view into one for the mode itself, with the true or false
    /// value; null when the requested value is not a bool.
    /// </summary>
    protected DeviceSettingRequestData? ConvertSettingBackFromBoolToEnumVersion(DeviceSettingRequestData data, string trueValue, string falseValue)
    {
        if (!bool.TryParse(data.SettingValue?.ToString(), out var value) || !data.SettingName.EndsWith(BoolVersionSuffix))
        {
            return null;
        }

        return data with
        {
            SettingName = data.SettingName[..^BoolVersionSuffix.Length],
            SettingValue = value ? trueValue : falseValue
        };
    }

    /// <summary>
    /// Makes this config's mode the active one in the "ANC Transparency State" after the mode was
    /// switched on. Nothing is written when the mode was switched off, and a device without the
    /// state setting, or one that refuses the write, is left as it is.
    /// </summary>
    protected async Task TrySettingAncTransparencyStateSetting(DeviceSettingRequestData data, CancellationToken cancellationToken)
    {
        string? value = data.SettingValue?.ToString();
        if (activeName is null
            || value == SettingsConstants.OffSettingValue
            || (bool.TryParse(value, out var isOn) && !isOn))
        {
            return;
        }

        try
        {
            await deviceOperations.SetSettingAsync(data with
            {
                SettingName = AncTransparencyStateSettingName,
                SettingValue = activeName,
                SettingValueCompound = null
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // The mode itself has been written; the state stays as the device has it.
        }
    }

    private static bool HasPossibleValues(Setting setting, string trueValue, string falseValue)
    {
        var possibleValues = setting?.Meta?.PossibleValues;
        return possibleValues is { Count: 2 } && possibleValues.Contains(trueValue) && possibleValues.Contains(falseValue);
    }

    private static string? GetModeValue(Setting setting)
    {
        return setting.ValueEnum ?? setting.Value?.ToString();
    }

    private string? ReadAncTransparencyState(IAttachedDevice device)
    {
        try
        {
            return deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, AncTransparencyStateSettingName).GetAwaiter().GetResult()?.ValueEnum;
        }
        catch
        {
            return null;
        }
    }
}
