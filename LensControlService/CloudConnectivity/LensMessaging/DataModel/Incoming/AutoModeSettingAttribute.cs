namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Links a policy setting to the property of the same section that switches its auto mode. The
/// linked property carries <c>[SettingName(Name = "__AutoModeSetting__")]</c>, so it is read only
/// through this link and never sent as a setting of its own.
/// </summary>
public class AutoModeSettingAttribute : Attribute
{
    /// <summary>
    /// The C# name of the linked property (use nameof).
    /// </summary>
    public string AutoModeSetting { get; set; } = string.Empty;
}
