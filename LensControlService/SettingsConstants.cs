/*
 * Holds the fixed text names of device settings, a few setting values, one error message and one
 * numeric delay, so callers can refer to a setting by a symbol instead of repeating its literal
 * text. Nothing here holds state or runs code. Each member is a const, so its value is copied into
 * any code that uses it, and a change reaches other assemblies only once they are rebuilt.
 */
namespace LensControlService
{
    public class SettingsConstants
    {
        /// <summary>
        /// This constant is used to get the firmware version of the device.
        /// </summary>
        public const string FirmwareVersionSettingName = "Firmware Version";
        /// <summary>
        /// This constant is used to download device logs for the device.
        /// </summary>
        public const string DeviceLogsSettingName = "Device Logs";
        /// <summary>
        /// Used to download crash report files for a device.
        /// </summary>
        public const string DeviceCrashSettingName = "Device Crash Reports";
        public const string AudioTestSettingName = "Audio Test";
        public const string LanguageSelectionSettingName = "Language Selection";
        /// <summary>
        /// These names keep their exact letter case. For example, "Change password" has a
        /// lower-case p while "Change Device Password" does not, so any copy made elsewhere must
        /// keep that casing.
        /// </summary>
        public const string ChangeDevicePasswordAdminSettingName = "Change Device Password";
        public const string SimplePasswordValueSettingName = "Simple Password Value";
        public const string ChangePasswordSettingName = "Change password";
        public const string InstallDeviceCertificateSettingName = "Install Cert";

        public const string MuteReminderSettingName = "Mute Reminder";
        public const string MuteReminderTimeSettingName = "Mute Reminder Time";
        public const string IncomingCallSettingName = "Incoming Call";
        public const string AnsweringCallSettingName = "Answering Call";
        public const string ActiveAudioToneSettingName = "Active Audio Tone";
        public const string HoldReminderSettingName = "Hold Reminder";
        public const string CallsSettingName = "Calls";
        public const string ManageAllSettingName = "Manage All";
        public const string ConnectionSettingName = "Connection";
        public const string WearingSensorSettingName = "Wearing Sensor";
        public const string ActiveCallAudioSettingName = "Active Call Audio";
        public const string AutoAnswerSettingName = "Auto-Answer";
        public const string AutoPauseMusicSettingName = "Auto-Pause Music";
        /// <summary>
        /// Holds the same text as AnsweringCallSettingName, so both constants name the same
        /// setting, and a value alone cannot show which symbol produced it.
        /// </summary>
        public const string AnsweringCallsSettingName = "Answering Call";
        public const string AnswerIgnoreSettingName = "Answer/Ignore";
        public const string QuickStartUrlSettingName = "Quick Start URL";
        public const string UserGuideUrlSettingName = "User Guide URL";
        public const string ProductImagesSettingName = "Product Images";
        public const string RestoreDefaultsSettingName = "Restore Defaults";

        /// <summary>
        /// Restart Device and Reboot are separate names with different text, so each one matches
        /// only its own setting.
        /// </summary>
        public const string RestartDeviceSettingName = "Restart Device";
        public const string RebootDeviceSettingName = "Reboot";
        public const string FactoryResetSettingName = "Factory Reset";

        /// <summary>
        /// The text here is Enable Password Value, which does not follow from the symbol's name, so
        /// use the string as given.
        /// </summary>
        public const string AdminPasswordSettingName = "Enable Password Value";
        public const string OldPasswordSettingName = "Old password";
        public const string NewPasswordSettingName = "New password";

        public const string AutoLockCallButtonModeSettingName = "Auto-Lock Call Button Mode";

        public const string SingularBatteryInfoSettingName = "Singular Battery Info";
        public const string LeftEarbudBatteryInfoSettingName = "Left Earbud Battery Info";
        public const string RightEarbudBatteryInfoSettingName = "Right Earbud Battery Info";
        /// <summary>
        /// Level is a short, generic name, unlike the full battery info names above it.
        /// </summary>
        public const string BatteryLevelSettingName = "Level";

        public const string DeleteCertificatePropertyName = "CA Delete CA Type";
        public const string WifiClientCertificateValueSettingName = "WiFi Client Cert Value";

        public const string BluetoothRemoteDeviceImageSettingName = "Bluetooth Remote Device Image";
        public const string ChargeCasePeerDeviceData = "Charge Case Peer Device Data";
        public const string EarbudPeerDeviceData = "Earbud Peer Device Data";

        public const string CameraTrackingModeSettingName = "Camera Tracking Mode";
        public const string CameraMovementSettingName = "Camera Movement";
        public const string TrackingSpeedSettingName = "Tracking Speed";
        public const string FrameSizeSettingName =  "Frame Size";
        public const string MaximumZoomSettingName = "Maximum Zoom";

        /// <summary>
        /// Despite the Pid suffix, this holds a readable name, not a number.
        /// </summary>
        public const string BluetoothRemotePid = "Bluetooth Remote";
        public const string BatteryInfoSettingName = "Battery Info";
        public const string CallStatusSettingName = "Call Status Check InCall";
        /// <summary>
        /// From here down to TrueSettingValue, the constants are values a setting can take rather
        /// than setting names.
        /// </summary>
        public const string TimeBasedSettingValue = "Time-Based";
        public const string OffSettingValue = "Off";
        public const string AudibleReminderSettingValue = "Audible Reminder";
        public const string TrueSettingValue = "True";

        /// <summary>
        /// This is a plain integer with no unit stated here; the code that reads it decides what it
        /// counts.
        /// </summary>
        public const int ChildSettingNotificationDelay = 50;
        /// <summary>
        /// The message is stored whole as one string, so anything built to equal it must repeat
        /// every character, punctuation included.
        /// </summary>
        public const string CouldNotGetSettingErrorMessage = "One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed";

        /// <summary>
        /// These two names carry no SettingName suffix and join their words with no spaces, unlike
        /// most names above.
        /// </summary>
        public const string TWAReporting = "TWAReporting";
        public const string AcousticIncidentReporting = "AcousticIncidentReporting";
    }
}
