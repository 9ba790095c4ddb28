/*
 * A value-equal record describing one plugin's identity, version, active device name and connected
 * and enabled state; unset properties stay empty, Guid.Empty or false.
 */
namespace CallControl.CallControlApp
{
    public record PluginDescription
    {
        #region implementation
        public Guid Id { get; init; } = Guid.Empty;
        public string Name { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string ActiveDeviceName { get; init; } = string.Empty;
        public bool IsConnected { get; init; } = false;
        public bool IsEnabled { get; init; } = false;
        #endregion implementation
    }
}
