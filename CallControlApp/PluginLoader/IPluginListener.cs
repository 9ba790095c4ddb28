namespace CallControl.PluginLoader
{
    /**
     * Register your implementation of this interface with your implementation of IPlugin
     * to be notified when any events occur in your plugin.
     */
    public interface IPluginListener
    {
        //
        // Zoom events are passed through these methods
        //

        void OnPluginMute(System.Guid pluginId, System.Guid callId = new System.Guid());

        /// <summary>
        /// A callId left at its default is Guid.Empty, meaning no specific call was given.
        /// </summary>
        void OnPluginUnmute(System.Guid pluginId, System.Guid callId = new System.Guid());

        /// <summary>
        /// Incoming and outgoing calls both start a call; the callId given here is the one to pass
        /// to the Send requests.
        /// </summary>
        void OnPluginIncomingCall(System.Guid pluginId, System.Guid callId = new System.Guid());
        void OnPluginOutgoingCall(System.Guid pluginId, System.Guid callId = new System.Guid());

        void OnPluginAcceptCall(System.Guid pluginId, System.Guid callId = new System.Guid());

        void OnPluginEndCall(System.Guid pluginId, System.Guid callId = new System.Guid());

        /// <summary>
        /// Unlike OnPluginEndCall, this end comes with an accept popup.
        /// </summary>
        void OnPluginEndCallWithAcceptPopup(System.Guid pluginId, System.Guid callId = new System.Guid());

        void OnPluginHoldCall(System.Guid pluginId, System.Guid callId = new System.Guid());

        void OnPluginResumeCall(System.Guid pluginId, System.Guid callId = new System.Guid());

        // Device has been selected, arguments are device name and GUID
        void OnPluginDeviceSelected(System.Guid pluginId, string deviceName, string deviceGUID);

        /// <summary>
        /// Same two flags returned by IsConnected and IsEnabled on the plugin.
        /// </summary>
        void OnPluginStatusChanged(System.Guid pluginId, bool isConnected, bool isEnabled);
        /// <summary>
        /// Sent when the active device is cleared, as opposed to a new device being picked.
        /// </summary>
        void OnPluginDeviceReset(System.Guid pluginId);
    }
}
