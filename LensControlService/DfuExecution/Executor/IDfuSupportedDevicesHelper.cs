using LensControlService.Utilities;

namespace LensControlService.DfuExecution.Executor
{
    public interface IDfuSupportedDevicesHelper
    {
        /// <summary>
        /// Given a device properties (its product id, vendor id and connection type) returns the executor file name that
        /// can trigger DFU on it.
        /// If a matching device does not exist returns null.
        /// </summary>
        ExecutorData? QueryDfuExecutorFileNameForDevice(DeviceData deviceData);

        /// <summary>
        /// Returns the executor for a camera stuck in update mode, matching its product id minus
        /// one against listed USB entries; returns null otherwise.
        /// </summary>
        ExecutorData? QueryDfuExecutorFileNameForStuckDfuDevice(DeviceData deviceData);

        /// <summary>
        /// True if either the normal lookup or the stuck update-mode lookup finds an executor.
        /// </summary>
        bool IsDeviceSupportedByExecutors(DeviceData deviceData);
    }
}
