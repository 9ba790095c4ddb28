using System;

namespace CallControl.Plugins
{
    /// <summary>
    /// Told of the events of a loaded plugin; the softphone app manager passes them on.
    /// </summary>
    public interface IPluginListener
    {
        void OnPluginMute(Guid pluginId, Guid callId = default);
        void OnPluginUnmute(Guid pluginId, Guid callId = default);
        void OnPluginIncomingCall(Guid pluginId, Guid callId = default);
        void OnPluginOutgoingCall(Guid pluginId, Guid callId = default);
        void OnPluginAcceptCall(Guid pluginId, Guid callId = default);
        void OnPluginEndCall(Guid pluginId, Guid callId = default);
        void OnPluginEndCallWithAcceptPopup(Guid pluginId, Guid callId = default);
        void OnPluginHoldCall(Guid pluginId, Guid callId = default);
        void OnPluginResumeCall(Guid pluginId, Guid callId = default);
        /// <summary>
        /// The softphone selected a device, given by name and id.
        /// </summary>
        void OnPluginDeviceSelected(Guid pluginId, string deviceName, string deviceGUID);
        void OnPluginDeviceReset(Guid pluginId, IDevice device);
        void OnPluginDeviceActivated(Guid pluginId, IDevice device);
        void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled);
        void OnPluginEndAllCalls(Guid pluginId);
        void OnPluginActiveDeviceRequested(Guid pluginId);
    }
}
