/*
 * Connects the event bus to the primary device repository. Device attach and detach messages,
 * primary device updates and set or get requests arriving on the bus are passed to the repository.
 * The repository's PrimaryDeviceSet and GetPrimaryDevice events are published back onto the bus.
 */
using LensControlService.Events;
using LensControlService.Events.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.PrimaryDevice;

public class PrimaryDeviceBackgroundService : EventHandlingBackgroundService
{
    private readonly IPrimaryDeviceRepository repository;

    public PrimaryDeviceBackgroundService(ILogger<PrimaryDeviceBackgroundService> logger,
        IBus eventBus,
        IPrimaryDeviceRepository repository,
        TimeSpan? taskCompletionTimeout = null) // used in tests only;
        : base(logger, nameof(PrimaryDeviceBackgroundService), eventBus, taskCompletionTimeout)
    {
        this.repository = repository;
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // The repository is a singleton, so these hookups are undone in ShutdownAsync; otherwise
        // it would keep calling into this instance.
        repository.PrimaryDeviceSet += OnPrimaryDeviceSet;
        repository.GetPrimaryDevice += OnGetPrimaryDevice;

        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
        subscription.RegisterBlocking<PrimaryDeviceUpdated>(HandlePrimaryDeviceUpdated);
        subscription.RegisterBlocking<SetPrimaryDeviceRequested>(HandleSetPrimaryDeviceRequested);
        subscription.RegisterBlocking<GetPrimaryDeviceRequested>(HandleGetPrimaryDeviceRequested);

        await Task.CompletedTask;
    }

    protected override async Task ShutdownAsync(CancellationToken gracefulShutdownToken)
    {
        repository.PrimaryDeviceSet -= OnPrimaryDeviceSet;
        repository.GetPrimaryDevice -= OnGetPrimaryDevice;
        await Task.CompletedTask;
    }

    private void HandleDeviceAttached(DeviceAttached attached)
    {
        repository.OnDeviceAttached(attached.Properties);
    }

    private void HandleDeviceDetached(DeviceDetached detached)
    {
        repository.OnDeviceDetached(detached.Properties);
    }

    /// <summary>
    /// The repository treats this DeviceId as a path and compares it with each attached device's
    /// UsbConnectionBusDeviceId.
    /// </summary>
    private void HandlePrimaryDeviceUpdated(PrimaryDeviceUpdated update) => repository.OnPrimaryDevicePathUpdated(update.DeviceId);

    private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest) => repository.OnSetPrimaryDeviceRequest(incomingRequest.DeviceId);

    private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested request) => repository.OnGetPrimaryDeviceRequest();
    /// <summary>
    /// This is raised only when the primary path matches a device that is currently attached.
    /// </summary>
    private void OnPrimaryDeviceSet(CallControlPrimaryDevice primaryDevice) => subscription.Publish(new NewPrimaryDeviceSet() { Data = primaryDevice });
    /// <summary>
    /// This is raised when no primary path is known, or when the path matches no attached device.
    /// </summary>
    private void OnGetPrimaryDevice() => subscription.Publish(new GetPrimaryDevice());
}
