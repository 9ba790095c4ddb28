using System;

namespace CallControl.Plugins
{
    /// <summary>
    /// A softphone plugin as the softphone app manager loads it: it connects to its softphone,
    /// reports the softphone's call events to its listeners and forwards headset requests.
    /// </summary>
    public interface IPlugin : IDisposable
    {
        Guid GetId();
        int GetPluginId();
        string GetName();
        string GetVersion();
        /// <summary>
        /// False when the softphone cannot be reached; the plugin is then not used.
        /// </summary>
        bool Initialize();
        void RegisterListener(IPluginListener listener);
        void UnregisterListener(IPluginListener listener);
        bool SetActiveDevice(IDevice dev);
        void ResetActiveDevice();
        string GetActiveDeviceName();
        void SendSetMuteRequest(bool isMute);
        void SendAnswerCallRequest(Guid callId);
        void SendEndCallRequest(Guid callId);
        void SendHoldCallRequest(Guid callId);
        void SendFlashRequest(Guid callId);
        void SendRejectCallRequest(Guid callId);
        void SendResumeCallRequest(Guid callId);
    }
}
