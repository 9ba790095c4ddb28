/*
 * Declares requirement checks that decide whether firmware can be installed on a device, each
 * reporting a DfuRequirementCheckResult; only the newest-firmware check is asynchronous.
 */
using LensControlService.Utilities;
using System.Threading.Tasks;

namespace LensControlService.DfuValidation
{
    public interface IDfuAvailabilityChecker
    {
        Task<DfuRequirementCheckResult> CanInstallNewestFirmwareAsync(DeviceData deviceData);
        DfuRequirementCheckResult HasCorrectState(DeviceData deviceData);
        /// <summary>
        /// Needs only the device id string, not the full DeviceData.
        /// </summary>
        DfuRequirementCheckResult IsDeviceInCall(string deviceId);
        /// <summary>
        /// Takes no device argument, as does ValidatePolicy.
        /// </summary>
        DfuRequirementCheckResult IsDeviceInDFU();
        DfuRequirementCheckResult IsDeviceSupportedByAnyExecutor(DeviceData deviceData);
        DfuRequirementCheckResult ValidateBatteryLevel(string deviceId);
        DfuRequirementCheckResult ValidatePolicy();
    }
}
