/*
 * Disposable listener that starts asynchronously, reports success as a bool, and raises
 * OnDeviceInitiatedPairing carrying a DetectedBluetoothDevice.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    using System;
    using System.Threading.Tasks;

    public interface IFilterDriverNotificationListener : IDisposable
    {
        Task<bool> StartFilterDriverListener();

        void StopFilterDriverListener();

        bool Started { get; }

        event Action<DetectedBluetoothDevice> OnDeviceInitiatedPairing;
    }
}
