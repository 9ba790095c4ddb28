#nullable enable
namespace CallControl.PluginLoader
{
    /**
     *
     * Expose this interface to the outside world through YourClassNamePluginLoader
     *
     */

    public interface IPlugin
    {
        /// <summary>
        /// The Guid passed back as pluginId in every IPluginListener callback; GetPluginId below
        /// returns the int id from PluginId instead.
        /// </summary>
        System.Guid GetId();

        //
        // Provide useful information about the plugin
        //

        int GetPluginId();

        /// <summary>
        /// Returns the display name, such as PluginName.ZOOM.
        /// </summary>
        string GetName();

        string GetVersion();

        //
        // Initialize the plugin
        // After initalization, the plugin should be handling WM_DEVICECHANGE messages
        //
        // false to indicate that the plugin is not installed or cannot be run
        //

        bool Initialize();

        //
        // Returns true if the plugin communicates with a separate process
        // Returns false if the plugin solely works within the app process of CallControlApp
        //

        bool IsConnected();

        //
        // Other methods are only called if the plugin is enabled
        //

        bool IsEnabled();

        //
        // Call this method to enable or disable the plugin
        // to save memory when the plugin is not in use.
        //

        bool Enable(bool bEnable);

        //
        // Register and unregister the listeners that will be notified of any events that occur in the plugin
        //

        void RegisterListener(IPluginListener listener);

        /// <summary>
        /// Pass the same listener instance that was registered.
        /// </summary>
        void UnregisterListener(IPluginListener listener);

        //
        // Pick an audio device to sync
        //

        bool SetActiveDevice(CallControlApp.IDevice dev);

        //
        // Regenerate your event by calling OnPluginDeviceSelected
        // If no device is selected then it will generate an empty device and pass it to that callback function
        //

        void ResetActiveDevice();

        /// <summary>
        /// Name of the device last reported through OnPluginDeviceSelected.
        /// </summary>
        string GetActiveDeviceName();

        //
        //  Call control command are below
        //
        void SendSetMuteRequest(bool isMute);

        /// <summary>
        /// Call commands take the callId reported by the listener events, so a request targets the
        /// call the plugin announced.
        /// </summary>
        void SendAnswerCallRequest(System.Guid callId);

        void SendEndCallRequest(System.Guid callId);

        void SendHoldCallRequest(System.Guid callId);

        /// <summary>
        /// Flash is sent as its own request, separate from hold and resume.
        /// </summary>
        void SendFlashRequest(System.Guid callId);

        /// <summary>
        /// Reject applies to an incoming call that has not been answered; use end for an accepted
        /// call.
        /// </summary>
        void SendRejectCallRequest(System.Guid callId);

        void SendResumeCallRequest(System.Guid callId);
    }
}
