using System.Collections.Immutable;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.MtrSettings
{
    /// <summary>
    /// The room plugin's values in the registry and the room user's display name.
    /// </summary>
    public interface IMtrSettingsRepository
    {
        string GetInstalledHPCCVersion();
        bool SetCameraControlEnabled(bool enabled);
        bool GetCameraControlEnabled();
        string GetCameraControlInstallPath();
        string GetMTRUserDisplayName();
    }

    /// <summary>
    /// The room settings by name, read and written as bus settings.
    /// </summary>
    public interface ISettingsManager
    {
        bool ProcessMtrSettingsRequest(string settingName, object? value);
        Setting GetMtrSetting(string settingName);
        IImmutableList<Setting> GetMtrSettings();
    }

    /// <summary>
    /// Keeps the room plugin app in step with its setting and the user session.
    /// </summary>
    public interface IMtrAppManager
    {
        void Initialize();
        void SessionStarted();
        void AppSettingsChanged(string settingName);
        void Stop();
        void RestartHPCC();
    }
}
