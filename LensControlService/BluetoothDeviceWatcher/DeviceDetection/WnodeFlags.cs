/*
 * WNODE header flag that marks an event trace properties block as traced.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum WnodeFlags : ulong
    {
        WNODE_FLAG_TRACED_GUID = 0x00020000,    // denotes a trace
    }
}
