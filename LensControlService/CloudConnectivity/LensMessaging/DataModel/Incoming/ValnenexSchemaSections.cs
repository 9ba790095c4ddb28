/*
 * Models the settings sections of a policy as System.Text.Json binds them. Each property's
 * JsonPropertyName is the snake_case key in the policy, and its SettingName is the device setting
 * that the key goes out as. The two names often differ, so a device setting must be traced through
 * SettingName, not through the C# or wire name. A few properties break the pattern.
 * ReportAcousticEvents, ReportsEnabled and ReportsServer have no SettingName and are read by the
 * application. ValnenexPerimeter is a nested object whose own properties carry the names.
 * WhiteBalanceAuto reaches the device only through the AutoModeSetting link on WhiteBalance.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

// The settings sections of a policy (input.com.valnenex). Every value comes as a string; each
// string property is sent as the device setting its SettingName names, after the policy value is
// mapped to the device's through DataModel/DeviceSetting.json.

/// <summary>
/// The camera settings.
/// </summary>
public class VideoPolicyUpdates
{
    /// <summary>
    /// The wire key and the device name are tied only by these two attributes. Renaming either
    /// attribute string changes what the policy reads or what the device receives.
    /// </summary>
    [JsonPropertyName("camera_tracking_mode")]
    [SettingName(Name = "Camera Tracking Mode")]
    public string? CameraTrackingMode { get; set; }

    /// <summary>
    /// The device takes the values in CameraMovementOptions, not the policy's raw string.
    /// </summary>
    [JsonPropertyName("camera_movement")]
    [SettingName(Name = "Camera Movement")]
    public string? CameraMovement { get; set; }

    /// <summary>
    /// Compared with TrackingSpeedOptions ignoring case, so "Fast" and "fast" select the same
    /// speed.
    /// </summary>
    [JsonPropertyName("tracking_speed")]
    [SettingName(Name = "Tracking Speed")]
    public string? TrackingSpeed { get; set; }

    /// <summary>
    /// Compared with FrameSizeOptions ignoring case, so "MEDIUM" matches FrameSizeOptions.Medium.
    /// </summary>
    [JsonPropertyName("frame_size")]
    [SettingName(Name = "Frame Size")]
    public string? FrameSize { get; set; }

    [JsonPropertyName("maximum_zoom")]
    [SettingName(Name = "Maximum Zoom")]
    public string? MaximumZoom { get; set; }

    /// <summary>
    /// The policy value becomes one of the AntiFlickerOptions strings: "1" goes out as "50Hz" and
    /// "0" as "60Hz".
    /// </summary>
    [JsonPropertyName("anti_flicker")]
    [SettingName(Name = "Anti-flicker (50Hz / 60Hz) solution")]
    public string? AntiFlicker { get; set; }

    [JsonPropertyName("backlight_compensation")]
    [SettingName(Name = "Backlight Compensation")]
    public string? BacklightCompensation { get; set; }

    [JsonPropertyName("participant_counting")]
    [SettingName(Name = "Enable Participant Counting")]
    public string? ParticipantCounting { get; set; }

    /// <summary>
    /// AutoModeSetting names WhiteBalanceAuto through nameof, so renaming that property keeps the
    /// link intact. A hand-written string would not follow the rename.
    /// </summary>
    [JsonPropertyName("white_balance")]
    [SettingName(Name = "White Balance")]
    [AutoModeSetting(AutoModeSetting = nameof(WhiteBalanceAuto))]
    public string? WhiteBalance { get; set; }

    /// <summary>
    /// Keep the placeholder SettingName. It marks this value as the auto switch of White Balance
    /// rather than a device setting of its own.
    /// </summary>
    [JsonPropertyName("white_balance_auto")]
    [SettingName(Name = "__AutoModeSetting__")]
    public string? WhiteBalanceAuto { get; set; }

    /// <summary>
    /// Carries no SettingName itself. The perimeter's device settings are named on the properties
    /// of ValnenexPerimeterUpdate.
    /// </summary>
    [JsonPropertyName("valnenex_perimeter")]
    public ValnenexPerimeterUpdate? ValnenexPerimeter { get; set; }
}

/// <summary>
/// The camera's perimeter: the area in which it frames people.
/// </summary>
public class ValnenexPerimeterUpdate
{
    /// <summary>
    /// The switch, width and depth are three separate device settings, each with its own wire key.
    /// </summary>
    [JsonPropertyName("perimeter_enabled")]
    [SettingName(Name = "Perimeter Enabled")]
    public string? PerimeterEnabled { get; set; }

    [JsonPropertyName("perimeter_width")]
    [SettingName(Name = "Perimeter Width")]
    public string? PerimeterWidth { get; set; }

    [JsonPropertyName("perimeter_depth")]
    [SettingName(Name = "Perimeter Depth")]
    public string? PerimeterDepth { get; set; }
}

/// <summary>
/// The audio settings. ReportAcousticEvents is the application's own switch (read by the
/// call events handler), not a device setting.
/// </summary>
public class AudioPolicyUpdates
{
    /// <summary>
    /// A bool? without SettingName. JSON true or false binds directly, and a missing key leaves
    /// null, which is distinct from false.
    /// </summary>
    [JsonPropertyName("report_acoustic_events")]
    public bool? ReportAcousticEvents { get; set; }

    [JsonPropertyName("anti_startle")]
    [SettingName(Name = "Anti Startle")]
    public string? AntiStartle { get; set; }

    [JsonPropertyName("noise_exposure")]
    [SettingName(Name = "Noise Exposure")]
    public string? NoiseExposure { get; set; }

    [JsonPropertyName("hours_on_phone_per_day")]
    [SettingName(Name = "Hours on Phone Per Day")]
    public string? HoursOnPhonePerDay { get; set; }

    [JsonPropertyName("anc_mode")]
    [SettingName(Name = "ANC Mode")]
    public string? AncMode { get; set; }

    [JsonPropertyName("transparency_mode")]
    [SettingName(Name = "Transparency Mode")]
    public string? TransparencyMode { get; set; }
}

/// <summary>
/// The settings a company names for its devices.
/// </summary>
public class CustomPolicyUpdates
{
    /// <summary>
    /// Like the other values, a custom name arrives as a string and goes out as "Custom Name".
    /// </summary>
    [JsonPropertyName("custom_name")]
    [SettingName(Name = "Custom Name")]
    public string? CustomName { get; set; }

    /// <summary>
    /// Goes out as "Custom Button Behavior", a different device setting from "Custom Button", which
    /// rocket_button in CallControlUpdate sends.
    /// </summary>
    [JsonPropertyName("custom_button_behavior")]
    [SettingName(Name = "Custom Button Behavior")]
    public string? CustomButtonBehavior { get; set; }
}

/// <summary>
/// The general device settings. "Restore Defaults" also asks for a device reset.
/// </summary>
public class GeneralUpdateSchema
{
    [JsonPropertyName("language_selection")]
    [SettingName(Name = "Language Selection")]
    public string? LanguageSelection { get; set; }

    [JsonPropertyName("wearing_sensor")]
    [SettingName(Name = "Wearing Sensor")]
    public string? WearingSensor { get; set; }

    [JsonPropertyName("auto_pause_music")]
    [SettingName(Name = "Auto-Pause Music")]
    public string? AutoPauseMusic { get; set; }

    /// <summary>
    /// Bound like the other general settings; the value goes out as "Restore Defaults".
    /// </summary>
    [JsonPropertyName("restore_defaults")]
    [SettingName(Name = "Restore Defaults")]
    public string? RestoreDefaults { get; set; }
}

/// <summary>
/// The diagnostics section. No device setting is known for it, so its keys are not read.
/// </summary>
public class DiagnosticsUpdateSchema
{
}

/// <summary>
/// The headset call settings, the same settings (and wire names) as <see cref="CalLControlSchema"/>
/// reports to the cloud.
/// </summary>
public class CallControlUpdate
{
    /// <summary>
    /// Several keys in this section go out under unrelated device names, so match them by
    /// SettingName. For example, call_announcement goes out as "Incoming Call" and
    /// answer_voice_prompt as "Answer/Ignore".
    /// </summary>
    [JsonPropertyName("mute_reminder_mode")]
    [SettingName(Name = "Mute Reminder")]
    public string? MuteReminderMode { get; set; }

    [JsonPropertyName("mute_reminder_timing")]
    [SettingName(Name = "Mute Reminder Time")]
    public string? MuteReminderTiming { get; set; }

    [JsonPropertyName("active_call_audio")]
    [SettingName(Name = "Active Call Audio")]
    public string? ActiveCallAudio { get; set; }

    [JsonPropertyName("auto_answer")]
    [SettingName(Name = "Auto-Answer")]
    public string? AutoAnswer { get; set; }

    [JsonPropertyName("answering_call_alert")]
    [SettingName(Name = "Answering Call")]
    public string? AnsweringCallAlert { get; set; }

    [JsonPropertyName("answer_voice_prompt")]
    [SettingName(Name = "Answer/Ignore")]
    public string? AnswerIgnoreVoiceprompt { get; set; }

    [JsonPropertyName("audio_channel_tone")]
    [SettingName(Name = "Active Audio Tone")]
    public string? AudioChannelTone { get; set; }

    [JsonPropertyName("hold_reminder")]
    [SettingName(Name = "Hold Reminder")]
    public string? HoldReminder { get; set; }

    /// <summary>
    /// The wire key rocket_button goes out as "Custom Button".
    /// </summary>
    [JsonPropertyName("rocket_button")]
    [SettingName(Name = "Custom Button")]
    public string? RocketButton { get; set; }

    [JsonPropertyName("call_announcement")]
    [SettingName(Name = "Incoming Call")]
    public string? IncomingCallAlert { get; set; }

    [JsonPropertyName("mute_alerts")]
    [SettingName(Name = "Mute On/Off Alerts")]
    public string? MuteAlerts { get; set; }

    [JsonPropertyName("mute_alert_type")]
    [SettingName(Name = "Mute Alert Voice Type")]
    public string? MuteAlertsTypes { get; set; }

    [JsonPropertyName("mute_off_alert")]
    [SettingName(Name = "Mute Off Alert")]
    public string? MuteOffAlert { get; set; }

    [JsonPropertyName("notification_tones")]
    [SettingName(Name = "Notification Tones")]
    public string? NotificationTones { get; set; }

    [JsonPropertyName("online_indicator")]
    [SettingName(Name = "Online Indicator")]
    public string? OnlineIndicator { get; set; }

    [JsonPropertyName("second_incoming_call")]
    [SettingName(Name = "Second Incoming Call")]
    public string? SecondIncomingCall { get; set; }

    [JsonPropertyName("sidetone")]
    [SettingName(Name = "Sidetone")]
    public string? Sidetone { get; set; }

    [JsonPropertyName("default_ringtone")]
    [SettingName(Name = "Ringtone")]
    public string? DefaultRingtone { get; set; }

    [JsonPropertyName("computer_volume")]
    [SettingName(Name = "Computer Volume")]
    public string? ComputerVolume { get; set; }

    [JsonPropertyName("desk_phone_volume")]
    [SettingName(Name = "Desk Phone Volume")]
    public string? DeskPhoneVolume { get; set; }

    [JsonPropertyName("mobile_phone_volume")]
    [SettingName(Name = "Mobile Phone Volume")]
    public string? MobilePhoneVolume { get; set; }

    [JsonPropertyName("computer_ringtone")]
    [SettingName(Name = "Computer Ringtone")]
    public string? ComputerRingtone { get; set; }

    [JsonPropertyName("desk_phone_ringtone")]
    [SettingName(Name = "Desk Phone Ringtone")]
    public string? DeskPhoneRingtone { get; set; }

    [JsonPropertyName("mobile_phone_ringtone")]
    [SettingName(Name = "Mobile Phone Ringtone")]
    public string? MobilePhoneRingtone { get; set; }

    [JsonPropertyName("smart_audio_transfer")]
    [SettingName(Name = "Smart Audio Transfer")]
    public string? SmartAudioTransfer { get; set; }

    [JsonPropertyName("call_button_lock")]
    [SettingName(Name = "Call Button Lock")]
    public string? CallButtonLock { get; set; }

    [JsonPropertyName("auto_mute")]
    [SettingName(Name = "Auto Mute")]
    public string? AutoMute { get; set; }

    /// <summary>
    /// The key auto_answer_cradle goes out as "Auto-Answer (No Sensor)", a separate setting from
    /// "Auto-Answer" above.
    /// </summary>
    [JsonPropertyName("auto_answer_cradle")]
    [SettingName(Name = "Auto-Answer (No Sensor)")]
    public string? AutoAnswerCradle { get; set; }

    [JsonPropertyName("auto_connect_mobile")]
    [SettingName(Name = "Auto Connect Mobile")]
    public string? AutoConnectMobile { get; set; }

    [JsonPropertyName("auto_disconnect_cradle")]
    [SettingName(Name = "Auto Disconnect Cradle")]
    public string? AutoDisconnectCradle { get; set; }

    /// <summary>
    /// The key default_phone_line goes out as "Default Line Type".
    /// </summary>
    [JsonPropertyName("default_phone_line")]
    [SettingName(Name = "Default Line Type")]
    public string? DefaultPhoneLine { get; set; }

    [JsonPropertyName("mobile_voice_commands")]
    [SettingName(Name = "Mobile Voice Commands")]
    public string? MobileVoiceCommands { get; set; }

    [JsonPropertyName("mute_reminder_volume")]
    [SettingName(Name = "Mute Reminder Volume")]
    public string? MuteReminderVolume { get; set; }

    [JsonPropertyName("audio_prompt_volume")]
    [SettingName(Name = "Audio Prompt Volume")]
    public string? AudioPromptVolume { get; set; }

    [JsonPropertyName("caller_id")]
    [SettingName(Name = "Caller ID")]
    public string? CallerId { get; set; }

    [JsonPropertyName("over_air_subscription")]
    [SettingName(Name = "Over Air Subscription")]
    public string? OverAirSubscription { get; set; }

    [JsonPropertyName("range")]
    [SettingName(Name = "Range")]
    public string? Range { get; set; }

    [JsonPropertyName("computer_audio_bandwidth")]
    [SettingName(Name = "Computer Audio Bandwidth")]
    public string? ComputerAudioBandwidth { get; set; }

    [JsonPropertyName("desk_phone_audio_bandwidth")]
    [SettingName(Name = "Desk Phone Audio Bandwidth")]
    public string? DeskPhoneAudioBandwidth { get; set; }

    [JsonPropertyName("hd_voice")]
    [SettingName(Name = "HD Voice")]
    public string? HdVoice { get; set; }

    [JsonPropertyName("increase_qd_headset_volume")]
    [SettingName(Name = "Increase QD Headset Volume")]
    public string? IncreaseQdHeadsetVolume { get; set; }

    /// <summary>
    /// The C# name follows the wire key close_conversation_limiting, while the device setting is
    /// "Multiband Expander".
    /// </summary>
    [JsonPropertyName("close_conversation_limiting")]
    [SettingName(Name = "Multiband Expander")]
    public string? CloseConversationLimiting { get; set; }

    [JsonPropertyName("ring_vibration")]
    [SettingName(Name = "Ring Vibration")]
    public string? RingVibration { get; set; }

    [JsonPropertyName("wearing_preference")]
    [SettingName(Name = "Wearing Preference")]
    public string? WearingPreference { get; set; }

    [JsonPropertyName("audio_sensing")]
    [SettingName(Name = "Audio Sensing")]
    public string? AudioSensing { get; set; }

    /// <summary>
    /// The key dialtone goes out as "Dialtone On/Off".
    /// </summary>
    [JsonPropertyName("dialtone")]
    [SettingName(Name = "Dialtone On/Off")]
    public string? Dialtone { get; set; }
}

/// <summary>
/// The Wi-Fi settings.
/// </summary>
public class WirelessSettingsSchema
{
    /// <summary>
    /// The SSID and the password are two separate settings, each a plain string like every other
    /// value here.
    /// </summary>
    [JsonPropertyName("wifi_ssid")]
    [SettingName(Name = "WiFi SSID")]
    public string? WifiSsid { get; set; }

    [JsonPropertyName("wifi_password")]
    [SettingName(Name = "WiFi Password")]
    public string? WifiPassword { get; set; }
}

/// <summary>
/// The room application's settings; they go to the MTR settings, not to devices.
/// </summary>
public class MtrSchema
{
    /// <summary>
    /// Starts as a new object, so Hpcc is not null when the mtr section binds without an hpcc key.
    /// </summary>
    [JsonPropertyName("hpcc")]
    public HpccSchema Hpcc { get; set; } = new();
}

/// <summary>
/// The console control plugin of the room application.
/// </summary>
public class HpccSchema
{
    /// <summary>
    /// The key camera_control goes out as "RoomControlPlugin" to the MTR settings rather than to a
    /// device.
    /// </summary>
    [JsonPropertyName("camera_control")]
    [SettingName(Name = "RoomControlPlugin")]
    public string? CameraControl { get; set; }
}

/// <summary>
/// Telemetry and monitoring: whether reports are forwarded, and where.
/// </summary>
public class ManagementSchema
{
    /// <summary>
    /// A bool?, like ReportAcousticEvents: null when the key is absent, which is distinct from
    /// false.
    /// </summary>
    [JsonPropertyName("reports_enabled")]
    public bool? ReportsEnabled { get; set; }

    /// <summary>
    /// Has no SettingName because it is the reports target, not a device setting.
    /// </summary>
    [JsonPropertyName("reports_server")]
    public string? ReportsServer { get; set; }
}
