/*
 * Shared names for the settings feature. The three Setting names are the keys the settings manager
 * registers and that bus requests carry. HPCCExecutableName is the file the app monitor launches
 * and stops.
 */
namespace LensControlService.MtrSettings
{
    public class MtrSettingsConstants
    {
        public const string SettingCameraControl = "RoomControlPlugin";
        public const string SettingHPCCInstalledVersion = "HPCCInstalledVersion";
        public const string SettingMTRUserDisplayName = "MTRUserDisplayName";

        public const string EnableHPCCPluginKey = "EnableRoomControlPlugin";
        public const string HPCCInstallLocationKey = "InstallLocation";
        public const string HPCCExecutableName = "IXVEVO.ConsoleControl.Plugin.exe";
        public const string HPCCInstallKeyDisplayName = "IXVEVO Console Control";
    }
}
