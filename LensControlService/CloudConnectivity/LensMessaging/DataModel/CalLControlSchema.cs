/*
 * Holds a set of device call-control settings as one immutable record that System.Text.Json can
 * read and write, with each setting an optional BaseStringProperty under its own snake_case JSON
 * key. A setting left null is dropped from written JSON, so a message built with only a few
 * properties carries only those keys. A key absent from incoming JSON leaves its property null.
 * Each property also carries a SettingName label, so every setting has three separate strings (C#
 * name, JSON key, label), and renaming one changes neither of the others.
 */
using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Because the properties are init-only, an instance cannot change once built. To alter one
/// setting, a with expression makes a shallow copy with that property replaced, and the copy shares
/// the other BaseStringProperty references. Record equality compares every property pairwise, so
/// two schemas are equal only when each setting is equal by BaseStringProperty's own Equals, with
/// two nulls counting as equal.
/// </summary>
public record CalLControlSchema
{
    /// <summary>
    /// WhenWritingNull affects only serialization: when MuteReminderMode is unset,
    /// mute_reminder_mode is left out of the output rather than written as null. Reading is
    /// unaffected, so an incoming explicit null and a missing key both end as null here.
    /// </summary>
    [JsonPropertyName("mute_reminder_mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute Reminder")]
    public BaseStringProperty? MuteReminderMode { get; init; } = null;

    [JsonPropertyName("mute_reminder_timing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute Reminder Time")]
    public BaseStringProperty? MuteReminderTiming { get; init; } = null;

    [JsonPropertyName("active_call_audio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Active Call Audio")]
    public BaseStringProperty? ActiveCallAudio { get; init; } = null;

    /// <summary>
    /// This key is distinct from auto_answer_cradle further down; the record does not link the two,
    /// so setting one leaves the other as it was.
    /// </summary>
    [JsonPropertyName("auto_answer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto-Answer")]
    public BaseStringProperty? AutoAnswer { get; init; } = null;

    [JsonPropertyName("answering_call_alert")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Answering Call")]
    public BaseStringProperty? AnsweringCallAlert { get; init; } = null;

    /// <summary>
    /// The JSON key answer_voice_prompt has no "ignore" in it while the C# name and the label do,
    /// so searching by the wire name will not find this property by text.
    /// </summary>
    [JsonPropertyName("answer_voice_prompt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Answer/Ignore")]
    public BaseStringProperty? AnswerIgnoreVoiceprompt { get; init; } = null;

    [JsonPropertyName("audio_channel_tone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Active Audio Tone")]
    public BaseStringProperty? AudioChannelTone { get; init; } = null;

    [JsonPropertyName("hold_reminder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Hold Reminder")]
    public BaseStringProperty? HoldReminder { get; init; } = null;

    /// <summary>
    /// The wire key rocket_button and the label "Custom Button" differ, so a message carrying
    /// rocket_button is the setting shown under "Custom Button".
    /// </summary>
    [JsonPropertyName("rocket_button")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Custom Button")]
    public BaseStringProperty? RocketButton { get; init; } = null;

    /// <summary>
    /// The three strings share no wording here: IncomingCallAlert is sent as call_announcement and
    /// labelled "Incoming Call".
    /// </summary>
    [JsonPropertyName("call_announcement")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Incoming Call")]
    public BaseStringProperty? IncomingCallAlert { get; init; } = null;

    [JsonPropertyName("mute_alerts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute On/Off Alerts")]
    public BaseStringProperty? MuteAlerts { get; init; } = null;

    /// <summary>
    /// The C# name is plural (MuteAlertsTypes) but the JSON key is singular (mute_alert_type), and
    /// the JSON key is the one that must match incoming messages.
    /// </summary>
    [JsonPropertyName("mute_alert_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute Alert Voice Type")]
    public BaseStringProperty? MuteAlertsTypes { get; init; } = null;

    [JsonPropertyName("mute_off_alert")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute Off Alert")]
    public BaseStringProperty? MuteOffAlert { get; init; } = null;

    [JsonPropertyName("notification_tones")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Notification Tones")]
    public BaseStringProperty? NotificationTones { get; init; } = null;

    [JsonPropertyName("online_indicator")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Online Indicator")]
    public BaseStringProperty? OnlineIndicator { get; init; } = null;

    [JsonPropertyName("second_incoming_call")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Second Incoming Call")]
    public BaseStringProperty? SecondIncomingCall { get; init; } = null;

    [JsonPropertyName("sidetone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Sidetone")]
    public BaseStringProperty? Sidetone { get; init; } = null;

    /// <summary>
    /// default_ringtone is a separate key from the three per-line ringtone keys below; nothing in
    /// this record copies a value between them.
    /// </summary>
    [JsonPropertyName("default_ringtone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Ringtone")]
    public BaseStringProperty? DefaultRingtone { get; init; } = null;

    [JsonPropertyName("computer_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Computer Volume")]
    public BaseStringProperty? ComputerVolume { get; init; } = null;

    [JsonPropertyName("desk_phone_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Desk Phone Volume")]
    public BaseStringProperty? DeskPhoneVolume { get; init; } = null;

    [JsonPropertyName("mobile_phone_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mobile Phone Volume")]
    public BaseStringProperty? MobilePhoneVolume { get; init; } = null;

    /// <summary>
    /// Each of the computer, desk phone and mobile phone ringtones is independent and optional, so
    /// a message may set one line's ringtone and omit the rest.
    /// </summary>
    [JsonPropertyName("computer_ringtone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Computer Ringtone")]
    public BaseStringProperty? ComputerRingtone { get; init; } = null;

    [JsonPropertyName("desk_phone_ringtone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Desk Phone Ringtone")]
    public BaseStringProperty? DeskPhoneRingtone { get; init; } = null;

    [JsonPropertyName("mobile_phone_ringtone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mobile Phone Ringtone")]
    public BaseStringProperty? MobilePhoneRingtone { get; init; } = null;

    [JsonPropertyName("smart_audio_transfer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Smart Audio Transfer")]
    public BaseStringProperty? SmartAudioTransfer { get; init; } = null;

    [JsonPropertyName("call_button_lock")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Call Button Lock")]
    public BaseStringProperty? CallButtonLock { get; init; } = null;

    [JsonPropertyName("auto_mute")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto Mute")]
    public BaseStringProperty? AutoMute { get; init; } = null;

    /// <summary>
    /// The label "Auto-Answer (No Sensor)" belongs to auto_answer_cradle, not to auto_answer, whose
    /// label is just "Auto-Answer".
    /// </summary>
    [JsonPropertyName("auto_answer_cradle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto-Answer (No Sensor)")]
    public BaseStringProperty? AutoAnswerCradle { get; init; } = null;

    [JsonPropertyName("auto_connect_mobile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto Connect Mobile")]
    public BaseStringProperty? AutoConnectMobile { get; init; } = null;

    [JsonPropertyName("auto_disconnect_cradle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto Disconnect Cradle")]
    public BaseStringProperty? AutoDisconnectCradle { get; init; } = null;

    [JsonPropertyName("default_phone_line")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Default Line Type")]
    public BaseStringProperty? DefaultPhoneLine { get; init; } = null;

    [JsonPropertyName("mobile_voice_commands")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mobile Voice Commands")]
    public BaseStringProperty? MobileVoiceCommands { get; init; } = null;

    /// <summary>
    /// Although this setting relates to the mute reminder settings declared first, it has its own
    /// key and can be present while mute_reminder_mode and mute_reminder_timing are absent.
    /// </summary>
    [JsonPropertyName("mute_reminder_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Mute Reminder Volume")]
    public BaseStringProperty? MuteReminderVolume { get; init; } = null;

    [JsonPropertyName("audio_prompt_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Prompt Volume")]
    public BaseStringProperty? AudioPromptVolume { get; init; } = null;

    [JsonPropertyName("caller_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Caller ID")]
    public BaseStringProperty? CallerId { get; init; } = null;

    [JsonPropertyName("over_air_subscription")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Over Air Subscription")]
    public BaseStringProperty? OverAirSubscription { get; init; } = null;

    [JsonPropertyName("range")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Range")]
    public BaseStringProperty? Range { get; init; } = null;

    [JsonPropertyName("computer_audio_bandwidth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Computer Audio Bandwidth")]
    public BaseStringProperty? ComputerAudioBandwidth { get; init; } = null;

    [JsonPropertyName("desk_phone_audio_bandwidth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Desk Phone Audio Bandwidth")]
    public BaseStringProperty? DeskPhoneAudioBandwidth { get; init; } = null;

    [JsonPropertyName("hd_voice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "HD Voice")]
    public BaseStringProperty? HdVoice { get; init; } = null;

    [JsonPropertyName("increase_qd_headset_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Increase QD Headset Volume")]
    public BaseStringProperty? IncreaseQdHeadsetVolume { get; init; } = null;

    /// <summary>
    /// The label "Multiband Expander" has no wording in common with the key
    /// close_conversation_limiting or the C# name.
    /// </summary>
    [JsonPropertyName("close_conversation_limiting")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Multiband Expander")]
    public BaseStringProperty? CloseConversationLimiting { get; init; } = null;

    [JsonPropertyName("ring_vibration")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Ring Vibration")]
    public BaseStringProperty? RingVibration { get; init; } = null;

    [JsonPropertyName("wearing_preference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Wearing Preference")]
    public BaseStringProperty? WearingPreference { get; init; } = null;

    [JsonPropertyName("audio_sensing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Sensing")]
    public BaseStringProperty? AudioSensing { get; init; } = null;

    /// <summary>
    /// Any new setting needs the same three attributes. Without the JsonIgnore condition, an unset
    /// property would be written as an explicit JSON null rather than left out, and every written
    /// message would then carry every key.
    /// </summary>
    [JsonPropertyName("dialtone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Dialtone On/Off")]
    public BaseStringProperty? Dialtone { get; init; } = null;
}
