namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Lower numbers are more severe. A session at level N receives events at levels 1 through N.
    /// </summary>
    public enum TraceLevel : ulong
    {
        TRACE_LEVEL_NONE        = 0,   // Tracing is not on
        TRACE_LEVEL_CRITICAL    = 1,   // Abnormal exit or termination - same as TRACE_LEVEL_FATAL
        TRACE_LEVEL_FATAL       = 1,   // Abnormal exit or termination - same as TRACE_LEVEL_CRITICAL
        TRACE_LEVEL_ERROR       = 2,   // Severe errors that need logging
        TRACE_LEVEL_WARNING     = 3,   // Warnings such as allocation failure
        TRACE_LEVEL_INFORMATION = 4,   // Includes all non-error cases
        TRACE_LEVEL_VERBOSE     = 5,   // Detailed traces from intermediate steps
    }
}
