/*
 * Start and stop contract for the watchdog, where Start reports success and Started exposes state.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public interface ILowerFiltersSettingWatchdog
    {
        bool Start();

        void Stop();

        bool Started { get; }
    }
}
