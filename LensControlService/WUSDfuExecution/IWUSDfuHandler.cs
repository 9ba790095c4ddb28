/*
 * Defines the contract for scheduling a firmware update for an attached device, given its firmware
 * metadata, settings and a shutdown token.
 */
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using System.Collections.Concurrent;

namespace LensControlService.WUSDfuExecution;

public interface IWUSDfuHandler
{
    Task TryScheduleDfuForDeviceAsync(ISubscription subscription, DeviceAttached deviceAttached, 
        WUSFirmwareFileMetadata metadataFile, ConcurrentDictionary<string, Setting> deviceSettingData, CancellationToken gracefulShutdownToken);
}
