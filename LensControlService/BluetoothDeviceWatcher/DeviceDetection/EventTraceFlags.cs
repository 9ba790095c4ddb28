/*
 * ETW session mode flags and provider control codes, stored as ulong for the trace interop calls.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public enum EventTraceFlags : ulong
    {
        //  Trace flags
        EVENT_TRACE_FILE_MODE_CIRCULAR = 0x00000002,
        EVENT_TRACE_NO_PER_PROCESSOR_BUFFERING = 0x10000000,

        // Provider code/values
        EVENT_CONTROL_CODE_DISABLE_PROVIDER = 0,
        /// <summary>
        /// This has the same value, 1, as EVENT_TRACE_CONTROL_STOP, so only the API it is passed to
        /// gives it meaning.
        /// </summary>
        EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1,
        // See https://msdn.microsoft.com/en-us/library/windows/desktop/aa364161(v=vs.85).aspx
        EVENT_TRACE_CONTROL_STOP = 1
    }
}
