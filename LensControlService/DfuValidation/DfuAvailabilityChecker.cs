/*
 * Answers single DFU preconditions for a device, each returning a DfuRequirementCheckResult.
 * Result true with a null Status means the check passed, while false carries the blocking
 * DFUWarning. IsDeviceInDFU and ValidatePolicy are the exception: they always return false with no
 * Status. The battery and call-status checks look up settings by device Id and setting name in the
 * static DfuAvailabilityBackgroundService.DeviceSettingData collection. The firmware check awaits
 * the newest version for the device's LensProductId and compares it with the installed version.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LensControlService.DfuExecution;
using LensControlService.DfuExecution.Executor;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DfuValidation;

public class DfuAvailabilityChecker : IDfuAvailabilityChecker
{
    /// <summary>
    /// Compared with == against the setting's string form, so the match is exact and
    /// case-sensitive.
    /// </summary>
    private const string DeviceInCallSettingValue = "True";
    private const string ServiceName = nameof(DfuAvailabilityChecker);

    private readonly ILogger<DfuAvailabilityChecker> logger;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;

    public DfuAvailabilityChecker(
        ILogger<DfuAvailabilityChecker> logger,
        IFirmwareVersionGetter firmwareVersionGetter,
        IDfuSupportedDevicesHelper dfuSupportedDevicesHelper)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.dfuSupportedDevicesHelper = dfuSupportedDevicesHelper;
    }

    public DfuRequirementCheckResult IsDeviceSupportedByAnyExecutor(DeviceData deviceData)
    {
        // The same helper as the warnings processor uses, but the result is reported through
        // DfuRequirementCheckResult instead of a warnings list.
        if (!dfuSupportedDevicesHelper.IsDeviceSupportedByExecutors(deviceData))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device is not supported by any executor");
            }

            return new DfuRequirementCheckResult
            {
                Result = false, Status = DFUWarning.DeviceNotSupportedByAnyExecutor
            };
        }

        return new DfuRequirementCheckResult { Result = true, Status = null };
    }

    public DfuRequirementCheckResult ValidateBatteryLevel(string deviceId)
    {
        // Any exception while reading the setting becomes Result false with InternalError instead
        // of propagating.
        try
        {
            if (!IsBatteryMediumLevel(deviceId))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogWarning($"[{deviceId}] Battery for device is lower than medium");
                }

                return new DfuRequirementCheckResult { Result = false, Status = DFUWarning.BatteryIsLow };
            }

            return new DfuRequirementCheckResult { Result = true, Status = null };
        }
        catch (System.Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, $"[{deviceId}] Error checking battery level for device");
            }

            return new DfuRequirementCheckResult { Result = false, Status = DFUWarning.InternalError };
        }
    }

    private bool IsBatteryMediumLevel(string deviceId)
    {
        const string settingName = "Battery Info";

        // Scans every pair for this Id and the setting name; when none matches, FirstOrDefault
        // yields a default pair and its Value goes to the helper.
        return TemporaryBatteryHelper.IsBatteryLevelMediumOrHigher(DfuAvailabilityBackgroundService
                .DeviceSettingData.FirstOrDefault(a =>
                    a.Key == deviceId && a.Value.Name == settingName)
            .Value);
    }

    public DfuRequirementCheckResult HasCorrectState(DeviceData deviceData)
    {
        if (deviceData.State == DeviceState.DeviceStateUnavailable)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device is not attached anymore");
            }

            return new DfuRequirementCheckResult { Result = false, Status = DFUWarning.DeviceNotAttached };
        }

        // Tested after Unavailable, so an unavailable device gets DeviceNotAttached rather than
        // the general non-compliant warning.
        if (deviceData.State != DeviceState.DeviceStateOnline)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device is {deviceData.State}, " +
                                $"cannot perform DFU");
            }

            return new DfuRequirementCheckResult
            {
                Result = false, Status = DFUWarning.DeviceNotCompliantCanNotPerformDfu
            };
        }

        return new DfuRequirementCheckResult { Result = true, Status = null };
    }

    public async Task<DfuRequirementCheckResult> CanInstallNewestFirmwareAsync(DeviceData deviceData)
    {
        // There is no try block here, so any exception from the getter reaches the caller.
        var newestFirmware =
            await firmwareVersionGetter.GetNewestFirmwareVersion(deviceData.LensProductId);

        // A null getter result passes a null version string on to the helper.
        var latestVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(newestFirmware?.Version);
        var currentVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(deviceData.FirmwareVersion);

        // A negative Compare result means the newest catalog version sorts below the installed
        // one, so the device is reported as already newer.
        if (VersionsHelper.Compare(latestVersion, currentVersion) < 0)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, " +
                                $"it higher than {newestFirmware.Version}");
            }

            return new DfuRequirementCheckResult
            {
                Result = false, Status = DFUWarning.DeviceHasNewerOrEqualFirmwareVersionInstalled
            };
        }

        // Equal versions block with the already-installed warning; only a positive Compare result
        // reaches the passing return.
        if (VersionsHelper.Compare(latestVersion, currentVersion) == 0)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, " +
                                $"it's equal to {newestFirmware.Version}");
            }


            return new DfuRequirementCheckResult
            {
                Result = false, Status = DFUWarning.DeviceAlreadyHasFirmwareVersionInstalled
            };
        }

        return new DfuRequirementCheckResult { Result = true, Status = null };
    }

    public DfuRequirementCheckResult IsDeviceInCall(string deviceId)
    {
        const string settingName = "Call Status Check InCall";

        // A missing setting or null value becomes an empty string, which does not match, so the
        // check passes.
        var deviceInCallStatus = GetSettingValueAsString(DfuAvailabilityBackgroundService.DeviceSettingData
            .FirstOrDefault(a => a.Key == deviceId && a.Value.Name == settingName).Value);

        // Result false here means the device is in a call, and the requirement is not met.
        if (deviceInCallStatus == DeviceInCallSettingValue)
        {
            return new DfuRequirementCheckResult { Result = false, Status = DFUWarning.IsInCall };
        }

        return new DfuRequirementCheckResult { Result = true, Status = null };
    }

    private static string GetSettingValueAsString(Setting setting)
    {
        // Both a null setting and a null value map to an empty string, so callers never receive
        // null.
        return setting?.Value?.ToString() ?? string.Empty;
    }
    
    public DfuRequirementCheckResult IsDeviceInDFU()
    {
        // Returns Result false with a null Status on every call, without inspecting any device.
        return new DfuRequirementCheckResult { Result = false, Status = null };
    }

    public DfuRequirementCheckResult ValidatePolicy()
    {
        // Like IsDeviceInDFU, returns Result false with a null Status on every call.
        return new DfuRequirementCheckResult { Result = false, Status = null };
    }
}
