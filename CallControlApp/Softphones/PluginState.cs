using System;

namespace CallControl.Softphones
{
    /// <summary>
    /// What the app knows of one configured plugin: enabled by the service, softphone process
    /// running, plugin connected to it.
    /// </summary>
    public record PluginState
    {
        public Guid Guid { get; init; }
        public int PluginId { get; init; }
        public string Name { get; init; } = string.Empty;
        public bool IsEnabled { get; init; }
        public bool IsSoftphoneProcessRunning { get; init; }
        public bool IsConnectedToSoftphoneProcess { get; init; }
    }
}
