#nullable enable
namespace CallControl.CallControlApp
{
    /**
     * Expose this interface by subclassing or wrapping a class in the manager
     * of your plugin so that CallControlApp has a common way to keep track
     * of available devices by your plugin.
     */
    public interface IDevice
    {
        // device identifier
        string GetId();
        /// <summary>
        /// Hardware address, kept apart from GetId.
        /// </summary>
        string GetBtMacAddress();

        // friendly name, used to display in our app
        string GetFriendlyName();
        /// <summary>
        /// Interface-level name, which can differ from GetFriendlyName.
        /// </summary>
        string GetDeviceInterfaceFriendlyName();

        bool SetMuted(bool isMuted);

        /// <summary>
        /// The listener receives OnDeviceMuteChanged until SetDeactivated is called.
        /// </summary>
        void SetActivated(IActiveDeviceListener listener);

        void SetDeactivated();
    }

    public interface IActiveDeviceListener
    {
        /// <summary>
        /// devFriendlyName is the GetFriendlyName value, so the receiver can tell which device
        /// changed.
        /// </summary>
        void OnDeviceMuteChanged(string devFriendlyName, bool isMute);
    }
}
