/*
 * Turns each DeviceSettingsMetadataRead event from the bus into a DeviceSettingsRequested event
 * for the same DeviceId, using the subscription inherited from the event-handling base class.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudDeviceSettings;

internal class CloudDeviceSettingsBackgroundService : EventHandlingBackgroundService
{
    public CloudDeviceSettingsBackgroundService(
        ILogger<CloudDeviceSettingsBackgroundService> logger,
        IBus eventBus)
        : base(logger, nameof(CloudDeviceSettingsBackgroundService), eventBus)
    {
        // The handler is registered in the constructor, so it is in place as soon as the service
        // is created.
        subscription.RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead deviceSettingsMetadataRead)
    {
        subscription.Publish(new DeviceSettingsRequested { DeviceId = deviceSettingsMetadataRead.DeviceId });
    }
}
