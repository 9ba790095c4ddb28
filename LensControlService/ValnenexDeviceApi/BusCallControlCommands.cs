namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The call control notifications the device library raises.
/// </summary>
public enum BusCallControlCommands
{
    PrimaryDeviceChanged,
    TwaEvent,
    AcousticIncident,
    CallStateUpdated,
    LinkQualityEvent,
    ConversationAnalyticsEvent,
    SoftphoneInCallUpdated
}
