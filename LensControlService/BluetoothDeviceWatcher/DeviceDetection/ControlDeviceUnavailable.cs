/*
 * Wraps a Win32 error code in a distinct Win32Exception type whose message comes from that code.
 */
using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    internal class ControlDeviceUnavailable : Win32Exception
    {
        public ControlDeviceUnavailable(int code) : base(code) { }
    }
}
