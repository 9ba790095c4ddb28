/*
 * Decides whether an attached device should get a standalone firmware update. It first publishes a
 * request for the device's call-status setting and waits, then checks the configuration and a
 * per-device five-minute cooldown on a background task. While the device reports being in a call,
 * it re-reads the shared settings dictionary after each postpone delay. Only when the call ends
 * does it record the attempt time and publish a schedule request, and only if the metadata version
 * differs from the device's firmware version.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.WUSDfuExecution;

public class WUSDfuHandler: IWUSDfuHandler
{
    private const string CallStatusSettingName = "Call Status Check InCall";
    /// <summary>
    /// Last scheduling time per device id, shared across calls; entries within the last five
    /// minutes block a new attempt.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> deviceIdLastDfuDatePairs = new ConcurrentDictionary<string, DateTimeOffset>();
    private readonly IConfiguration configuration;
    private readonly ILogger<WUSDfuHandler> logger;
    private readonly double dfuPostponeSeconds;
    private readonly string dfuProgramDataPath;
    private readonly TasksTracker tasksTracker = new TasksTracker();

    public WUSDfuHandler(IConfiguration configuration, IOptions<ConstantsOptions> constantsOptions, 
        ILogger<WUSDfuHandler> logger, IOptions<DfuOptions> dfuOptions)
    {
        this.configuration = configuration;
        this.logger = logger;
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        // GetValue returns 0 when the key is missing, so the postpone delay becomes zero seconds.
        dfuPostponeSeconds = configuration.GetValue<double>("StandaloneDfu:InCallPostponeDfuInSeconds");
        waitForDeviceSettingDataUpdateInSeconds = dfuOptions.Value.WaitForDeviceSettingDataUpdateInSeconds;
    }
    /// <summary>
    /// Replaced on every TryScheduleDfuForDeviceAsync call; the later publishes use whichever
    /// subscription was stored last.
    /// </summary>
    private ISubscription subscription;
    private readonly double waitForDeviceSettingDataUpdateInSeconds;

    public virtual async Task TryScheduleDfuForDeviceAsync(ISubscription subscription, DeviceAttached deviceAttached, 
        WUSFirmwareFileMetadata metadataFile, ConcurrentDictionary<string, Setting> deviceSettingData, CancellationToken gracefulShutdownToken)
    {
        this.subscription = subscription;
        // The request is published before the delay, and deviceSettingData is read only after the
        // wait.
        GetDeviceSetting(deviceAttached.Properties.DeviceId, CallStatusSettingName);
        try
        {
            // Cancellation during this wait returns early, so nothing is handed to tasksTracker.
            await Task.Delay(TimeSpan.FromSeconds(waitForDeviceSettingDataUpdateInSeconds), gracefulShutdownToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Defaults to false when the key is absent, and then the background task returns at once.
        bool? dfuWhenAttached = configuration.GetValue<bool?>("StandaloneDfu:FireWhenAttached", false);

        // The remaining work runs on the thread pool and is handed to tasksTracker.
        await tasksTracker.Add(Task.Run(async () =>
        {
            try
            {
                if (dfuWhenAttached is false)
                {
                    return;
                }

                // Example: a device last scheduled at 10:00 is skipped if attached again at 10:04,
                // but goes ahead at 10:06.
                if (deviceIdLastDfuDatePairs.TryGetValue(deviceAttached.Properties.DeviceId, out DateTimeOffset deviceDfuDate) && (deviceDfuDate + TimeSpan.FromMinutes(5)) >= DateTimeOffset.UtcNow)
                {
                    return;
                }

                // If the device id is absent, FirstOrDefault yields a default pair whose Value is
                // null, which becomes an empty string below.
                var currentDeviceSetting = deviceSettingData.FirstOrDefault(kvp => kvp.Key == deviceAttached.Properties.DeviceId);
                string currentDeviceCallStatus = GetSettingValueAsString(currentDeviceSetting.Value);
                // A missing status is only logged; because an empty string is not "True",
                // scheduling still goes ahead.
                if (string.IsNullOrWhiteSpace(currentDeviceCallStatus) && logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Device call status is not available for device with id: {deviceAttached.Properties.DeviceId}.");
                }
                
                // This is an exact, case-sensitive match on "True"; any other value, including
                // "true", counts as not in a call.
                while (currentDeviceCallStatus == "True" && !gracefulShutdownToken.IsCancellationRequested)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"Device is in an active call, postponing check for {dfuPostponeSeconds} seconds.");
                    }

                    // If cancellation fires during the delay, the status is not re-read, so the
                    // loop exits with "True" and no update is scheduled.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(TimeSpan.FromSeconds(dfuPostponeSeconds), gracefulShutdownToken);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }
                        
                        currentDeviceSetting = deviceSettingData.FirstOrDefault(kvp => kvp.Key == deviceAttached.Properties.DeviceId);
                        currentDeviceCallStatus = GetSettingValueAsString(currentDeviceSetting.Value);
                    }, gracefulShutdownToken);
                }

                // This is false only when shutdown ended the loop while the device was still in a
                // call.
                if (currentDeviceCallStatus != "True")
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"Device isn't in an active call, scheduling standalone DFU for device with id: {deviceAttached.Properties.DeviceId}.");
                    }

                    ScheduleStandaloneDFU(deviceAttached, metadataFile);
                }
            }
            catch (TaskCanceledException)
            {
                
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, $"Exception while invoking dfu for device {deviceAttached.Properties.DeviceId}");
                }
            }
        })); 
    }

    /// <summary>
    /// The timestamp is stored before the version check, so even a device that is already up to
    /// date starts a new five-minute cooldown.
    /// </summary>
    private void ScheduleStandaloneDFU(DeviceAttached deviceAttached, WUSFirmwareFileMetadata metadataFile)
    {
        deviceIdLastDfuDatePairs[deviceAttached.Properties.DeviceId] = DateTimeOffset.UtcNow;
        HandleWUSDfuMetadataForDevice(deviceAttached,  metadataFile);
    }

    private void HandleWUSDfuMetadataForDevice(DeviceAttached deviceAttached, WUSFirmwareFileMetadata metadata)
    {
        // Plain string equality: any difference, including an older metadata version, leads to a
        // schedule request.
        if (metadata.Version == deviceAttached.Properties.FirmwareVersion)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Device has same version of the firmware as the one from WUS - installation not needed.");
            }
            return;
        }
            
        // Each request gets a fresh Guid, and the firmware path is built from the configured data
        // folder plus the metadata file name.
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = deviceAttached.Properties.DeviceId,
            DfuType = DfuExecutionType.CD,
            FirmwareFile = Path.Combine(dfuProgramDataPath, metadata.FileName),
            IsTimeToExecuteDfu = true
        });
    }
    
    /// <summary>
    /// Only publishes a request and returns nothing; the value is read from deviceSettingData
    /// later.
    /// </summary>
    private void GetDeviceSetting(string deviceId, string settingName)
    {
        subscription.Publish(new DeviceSettingValueRequested {DeviceId = deviceId, SettingName = settingName});
    }
    
    /// <summary>
    /// A null setting or a null Value both give an empty string.
    /// </summary>
    private static string GetSettingValueAsString(Setting setting) => setting?.Value?.ToString() ?? string.Empty;
}
