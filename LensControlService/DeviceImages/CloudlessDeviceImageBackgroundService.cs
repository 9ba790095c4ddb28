namespace LensControlService.DeviceImages;
using Utilities.Wrappers;
using Events;
using Data;
using Microsoft.Extensions.Logging;

/// <summary>
/// Device image background service responsible for handling device images from default device images.
/// </summary>
public class CloudlessDeviceImageBackgroundService : BaseDeviceImageBackgroundService
{
    private const string CloudlessDeviceImageBackgroundServiceName = nameof(CloudlessDeviceImageBackgroundService);

    public CloudlessDeviceImageBackgroundService(
        ILogger<CloudlessDeviceImageBackgroundService> logger,
        IDeviceProductImageDataIO deviceProductImageDataIO,
        IFileSystem fileSystem,
        IBus eventBus,
        TimeSpan? taskCompletionTimeout = null) :
        base(deviceProductImageDataIO, fileSystem, logger, CloudlessDeviceImageBackgroundServiceName,eventBus, taskCompletionTimeout)
    {
        subscription.RegisterNonBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated);
        subscription.RegisterNonBlocking<DeviceAttached>(this.HandleDeviceAttached);
    }

    /// <summary>
    /// Records the type before building defaults so later picture requests for this device can
    /// rebuild its cache entry.
    /// </summary>
    private Task HandleDeviceAttached(DeviceAttached attached)
    {
        this.ExecutionHandlerResetEvent.Reset();

        this.DeviceTypeCache[attached.Properties.DeviceId] = attached.Properties.DeviceType;

        this.UpdateCacheForDevice(attached.Properties.DeviceId, attached.Properties.DeviceType);

        this.ExecutionHandlerResetEvent.Set();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Enumerated devices get defaults and their type is stored, so a later request for one
    /// whose entry was removed can rebuild it.
    /// </summary>
    private Task HandleDevicesEnumerated(DevicesEnumerated enumerated)
    {
        // Reset so picture requests wait until the whole batch has been written.
        this.ExecutionHandlerResetEvent.Reset();

        foreach (var deviceProperties in enumerated.DevicesProperties)
        {
            this.DeviceTypeCache[deviceProperties.DeviceId] = deviceProperties.DeviceType;

            this.UpdateCacheForDevice(deviceProperties.DeviceId, deviceProperties.DeviceType);
        }

        this.ExecutionHandlerResetEvent.Set();

        return Task.CompletedTask;
    }
}
