using System;

namespace LensControlService.Interfaces.Database
{
    /// <summary>
    /// Setting key names shared by every store; changing a value orphans entries already saved
    /// under the old name.
    /// </summary>
    public class Keys
    {
        public const string TenantId = "TenantId";
        public const string LensEnvironment = "LensEnvironment";
        public const string SocketPortNumber = "SocketPortNumber";

        public const string OnboardingStatus = "OnboardingStatus";
        public const string SettingsGroup = "SettingsGroup";
        public const string AssignedHub = "AssignedHub";
        public const string ReleaseChannel = "ReleaseChannel";
        public const string ValnenexLensRoomInstaller = "ValnenexLensRoomInstaller";
        public const string LensDesktopInstaller = "LensDesktopInstaller";
        public const string StandaloneDFUInstaller = "StandaloneDFUInstaller";
        public const string GraphQlSecrets = "GraphQlSecrets";
        public const string DeviceId = "DeviceId";
    }

    public interface IKeyValueDatabase
    {
        string Read(string key);
        /// <summary>
        /// Enum settings are limited to non-nullable enum types; callers read and save them through
        /// the same key space as text settings.
        /// </summary>
        T Read<T>(string key) where T : struct, Enum;

        /// <summary>
        /// Saves the value. Passing an empty string will erase this key/value entry.
        /// </summary>
        void Save(string key, string value);
        void Save<T>(string key, T value) where T : struct, Enum;

        /// <summary>
        /// This method is the equivalent to Save(key, ""), but is more readable.
        /// Use this method to clear an entry.
        /// </summary>
        void Delete(string key);

        Task SaveAsync(string key, string value, CancellationToken cancellationToken = default);
        Task<string> ReadAsync(string key, CancellationToken cancellationToken = default);
    }

    public interface IObjectDatabase
    {
        /// <summary>
        /// Only reference types can be saved, while reading needs a parameterless constructor, so a
        /// type used for both must meet both constraints.
        /// </summary>
        void Save<T>(T instance, string fileName, string directory = "") where T : class;
        /// <summary>
        /// The new() constraint lets a default instance be built, so T must have a public
        /// parameterless constructor.
        /// </summary>
        T Read<T>(string fileName, string directory = "") where T : new();
        Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory = "") where T : class;
        Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "") where T : new();
    }

    public interface IProtectedStorage
    {
        // will be base64 encoded
        string GetValue(string key);

        /// <summary>
        /// Moves the plain secrets file into protected storage where the OS offers it.
        /// </summary>
        Task TransferSecretsAsync(CancellationToken cancellationToken);
    }
}
