/*
 * Keeps the in-memory picture of lens devices in three concurrent maps: created-but-inactive
 * devices, active devices, and historical devices loaded from the device database. Enumeration
 * notifications create AttachedDevice instances, and each device's own Activated, Detached,
 * Updated and SettingChanged events move it between the maps and are re-raised as repository
 * events. Historical devices are loaded asynchronously from the constructor, and every path that
 * reads the full device list or removes history waits for that load first. After each change, a
 * fire-and-forget save writes the combined historical and active properties back to the database.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Configuration;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices;

internal sealed class DevicesRepository : IDevicesRepository, IDisposable
{
    /// <summary>
    /// Guards Dispose so the second and later calls do nothing.
    /// </summary>
    private bool isDisposed;
    private readonly ILogger<DevicesRepository> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IDeviceEnumeration deviceEnumeration;
    private readonly IDeviceOperations deviceOperations;
    private readonly ICertificatesUtilities certificatesUtilities;
    private readonly IDeviceEvents deviceEvents;
    private readonly ISubscription subscription;
    private readonly IClientContextProvider clientContextProvider;
    /// <summary>
    /// Cancelled on dispose so the historical load started in the constructor can stop early.
    /// </summary>
    private readonly CancellationTokenSource gracefulShutdown = new();
    private readonly IHardwareProductDataProvider hardwareProductDataProvider;
    private readonly IServiceProvider serviceProvider;
    private readonly IDevicesDatabase deviceDatabase;
    /// <summary>
    /// Stays false until the first full enumeration has been handled, so activations before that
    /// point neither save nor raise DeviceAttached.
    /// </summary>
    private bool devicesEnumerated;
    /// <summary>
    /// Started in the constructor and awaited or blocked on by later readers; if the load faulted,
    /// each of them rethrows the same exception.
    /// </summary>
    private readonly Task loadHistoricalDevicesTask;
    /// <summary>
    /// Holds devices from creation until activation, keyed by IntermittentDeviceId rather than
    /// DeviceId; keys compare case-insensitively, like the other two maps.
    /// </summary>
    private readonly ConcurrentDictionary<string, IAttachedDevice> intermittentIdToInactiveDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IAttachedDevice> idToActiveDevice = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Also handed to each AttachedDevice in Attach, so devices see and share this live map rather
    /// than a copy.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDevice> idToHistoricalDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly IOptions<LensDeviceIdOptions> lensDeviceIdOptions;

    public DevicesRepository(ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
        IGraphQlQuery graphQlQuery,
        IDeviceEnumeration deviceEnumeration,
        IDeviceEvents deviceEvents,
        IDeviceOperations deviceOperations,
        IBus eventBus,
        ICertificatesUtilities certificatesUtilities,
        IClientContextProvider clientContextProvider,
        IHardwareProductDataProvider hardwareProductDataProvider,
        IServiceProvider serviceProvider,
        IDevicesDatabase deviceDatabase)
    {
        // Dependencies are kept so that each AttachedDevice built in CreateDevice receives the
        // same services.
        logger = loggerFactory.CreateLogger<DevicesRepository>();
        this.loggerFactory = loggerFactory;
        this.graphQlQuery = graphQlQuery;
        this.deviceEnumeration = deviceEnumeration;
        this.deviceOperations = deviceOperations;
        this.certificatesUtilities = certificatesUtilities;
        this.deviceEvents = deviceEvents;
        this.clientContextProvider = clientContextProvider;
        this.lensDeviceIdOptions = lensDeviceIdOptions;
        this.hardwareProductDataProvider = hardwareProductDataProvider;
        this.serviceProvider = serviceProvider;
        this.deviceDatabase = deviceDatabase;
        // Enumeration handlers are wired before the historical load starts; the load runs on its
        // own and only readers that need history wait for it.
        deviceEnumeration.Enumerated += HandleDevicesEnumerated;
        deviceEnumeration.Attached += HandleDeviceAttached;
        deviceEnumeration.Detached += HandleDeviceDetached;
        // Runs synchronously up to its first await inside the database call, then continues in the
        // background.
        loadHistoricalDevicesTask = LoadHistoricalDevicesAsync(gracefulShutdown.Token);
        subscription = eventBus.Subscribe(nameof(DevicesRepository));
    }

    /// <summary>
    /// Raised from the per-device handlers below, on whichever thread raised the device's own
    /// event.
    /// </summary>
    public event Action<IEnumerable<IAttachedDevice>>? DevicesEnumerated;
    public event Action<IAttachedDevice>? DeviceAttached;
    public event Action<IAttachedDevice>? DeviceDetached;
    public event Action<IAttachedDevice>? DeviceUpdated;
    public event Action<IDevice>? HistoricalDeviceRemoved;
    public event Action<IAttachedDevice, Setting>? DeviceSettingChanged;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // The flag is set before any cleanup runs, so a re-entrant Dispose call during device
        // disposal returns at once.
        if (isDisposed) return;
        isDisposed = true;
        if (disposing)
        {
            // Cancels before disposing the source, so a load still running sees cancellation and
            // ends normally through its OperationCanceledException handler.
            gracefulShutdown.Cancel();
            gracefulShutdown.Dispose();
            // Both active and not-yet-activated devices are disposed; the maps themselves are not
            // cleared.
            foreach (var device in GetAttachedDevices())
            {
                device.Dispose();
            }

            foreach (var device in intermittentIdToInactiveDevice.Values)
            {
                device.Dispose();
            }

            // Unsubscribing stops enumeration callbacks from reaching a disposed repository.
            deviceEnumeration.Enumerated -= HandleDevicesEnumerated;
            deviceEnumeration.Attached -= HandleDeviceAttached;
            deviceEnumeration.Detached -= HandleDeviceDetached;
            subscription?.Dispose();
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogDebug("DevicesRepository disposed");
            }
        }
    }

    public IAttachedDevice GetAttachedDevice(string deviceId)
    {
        // Only active devices are found here; an inactive or historical device with the same ID
        // still leads to the exception below.
        if (idToActiveDevice.TryGetValue(deviceId, out var activeDevice))
        {
            return activeDevice;
        }

        throw new ArgumentException("Device does not exist");
    }

    public IEnumerable<IDevice> GetHistoricalDevices()
    {
        // Does not wait for the historical load, so before it completes the result may be empty or
        // partial; ConcurrentDictionary.Values returns a snapshot copy.
        return idToHistoricalDevice.Values;
    }

    public IEnumerable<IAttachedDevice> GetAttachedDevices()
    {
        return idToActiveDevice.Values;
    }

    public async Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(
        CancellationToken gracefulShutdownToken)
    {
        // Waits so the saved or returned list never misses history that is still loading.
        await loadHistoricalDevicesTask;
        // Union drops only entries equal by default equality, so a historical entry and an active
        // device sharing a DeviceId both appear unless they are the same object.
        return idToHistoricalDevice.Values
            .Union(idToActiveDevice.Values).Select(d => d.Properties).ToImmutableList();
    }

    private async Task LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
    {
        using var perfLogger = new PerformanceLogger(logger: logger);
        try
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Loading historical devices");
            }

            var devices = await deviceDatabase.LoadHistoricalDevicesAsync(cancellationToken);

            // A null or empty result leaves the historical map empty and the task completes
            // successfully.
            if (devices == null || devices.Count == 0)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("No historical devices loaded");
                }

                return;
            }

            // Entries are inserted in parallel into the concurrent map; when two entries share a
            // DeviceId, differing only in case counts as the same ID, and whichever write lands
            // last wins.
            Parallel.ForEach(devices,
                new ParallelOptions { CancellationToken = cancellationToken },
                deviceProperties =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Entries without a DeviceId are skipped rather than failing the whole load.
                    if (deviceProperties == null || string.IsNullOrEmpty(deviceProperties.DeviceId))
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("Invalid device properties encountered, skipping");
                        }

                        return;
                    }

                    var device = new HistoricalDevice(deviceProperties, clientContextProvider.IsRoom);
                    idToHistoricalDevice[device.DeviceId] = device;
                });

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("{DevicesCount} historical devices successfully loaded into memory", devices.Count);
            }
        }
        catch (OperationCanceledException)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Loading historical devices was cancelled");
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "An error occurred while loading historical devices");
            }
            // Rethrowing faults the task, so GetAllDevicesPropertiesAsync and the blocking removal
            // methods rethrow this error too.
            throw;
        }
    }

    /// <summary>
    /// async void makes this fire-and-forget; every failure, including a faulted historical load,
    /// is caught and logged here because nothing can await it.
    /// </summary>
    internal async void RequestSaveToDatabase()
    {
        try
        {
            var deviceDb = this.deviceDatabase;
            // Each call takes a fresh snapshot after the historical load completes, so it saves
            // the state at the time it runs, not at the time it was requested.
            var allData = await GetAllDevicesPropertiesAsync(CancellationToken.None);
            await deviceDb.SaveDevicesToDatabaseAsync(allData, CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to save all devices to database");
            }
        }
    }

    /// <summary>
    /// Same as the full save, but the database call receives the device ID alongside the full
    /// snapshot; a null or empty ID saves nothing.
    /// </summary>
    internal async void RequestSaveToDatabase(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return;

        try
        {
            var deviceDb = this.deviceDatabase;
            var allData = await GetAllDevicesPropertiesAsync(CancellationToken.None);
            await deviceDb.SaveDeviceToDatabaseAsync(allData, deviceId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Failed to save device {DeviceId} to database", deviceId);
            }
        }
    }

    private void HandleDevicesEnumerated(IEnumerable<DeviceNotificationData> data)
    {
        using var perfLogger = new PerformanceLogger(logger: logger);
        // CreateDevice runs concurrently for every notification, so all map writes it triggers go
        // through the concurrent dictionaries.
        Parallel.ForEach(data,
            d =>
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Device {DeviceName} enumerated in {DeviceState} state", d.Name, d.State);
                }
                CreateDevice(d);
            });

        // Skips the save when no device became active during enumeration.
        if (!idToActiveDevice.IsEmpty)
        {
            RequestSaveToDatabase();
        }

        // Raised once with every active device, replacing the per-device DeviceAttached events
        // suppressed during enumeration; the flag is set only afterwards.
        DevicesEnumerated?.Invoke(GetAttachedDevices());
        devicesEnumerated = true;
    }

    private bool HandleDeviceAttached(DeviceNotificationData data)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceAttached for {DeviceName}", LogLevel.Trace, data.Name);
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Device {DeviceName} attached in {DeviceState} state", data.Name, data.State);
        }

        // Notifications without a bus device ID create no device; every path returns true.
        if (data.BusDeviceId == null)
        {
            return true;
        }

        CreateDevice(data);
        return true;
    }

    private bool HandleDeviceDetached(DeviceNotificationData data)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceDetached for {DeviceName}", LogLevel.Trace, data.Name);
        if (logger.IsEnabled(LogLevel.Debug))
        {
            // Only logs; removal happens in the IAttachedDevice overload, which runs when a device
            // raises its own Detached event.
            logger.LogDebug("Detached device {DeviceName} that does not exist", data.Name);
        }
        return true;
    }

    /// <summary>
    /// Unlike the device-event path, this historicizes unconditionally, leaves the inactive map
    /// untouched and saves the whole list rather than one device.
    /// </summary>
    public void FinalizeDetachDevice(IAttachedDevice device)
    {
        using var perfLogger = new PerformanceLogger(logger, "FinalizeDetachDevice for {ProductName}", LogLevel.Trace, device.ProductName);
        // Removing from the active map first keeps the device from counting itself in the
        // serial-number check below.
        UnsubscribeAndRemoveDevice(device);
        HistoricizeDevice(device);

        if (device != null && AnyActiveDevicesWithSerialNumber(device))
        {
            RemoveHistoricalDevices(device);
        }

        RequestSaveToDatabase();
        if (device != null)
        {
            DeviceDetached?.Invoke(device);
        }
    }

    /// <summary>
    /// Moves a device from the inactive map to the active map and drops any historical entries for
    /// the same physical device.
    /// </summary>
    private void HandleDeviceActivated(IAttachedDevice device)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceActivated for {ProductName}", LogLevel.Trace, device.ProductName);
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Device {ProductName} activated in {DeviceState} state", device.ProductName, device.State);
        }

        idToActiveDevice[device.DeviceId] = device;
        intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);
        // Also blocks until the historical load finishes, so stale history cannot reappear after
        // this removal.
        RemoveHistoricalDevices(device);

        // Don't proceed further if devices were not yet enumerated
        if (!devicesEnumerated)
        {
            return;
        }

        RequestSaveToDatabase(device.DeviceId);
        DeviceAttached?.Invoke(device);
    }

    /// <summary>
    /// Reached through the device's own Detached event; only devices that had been active are
    /// turned into historical entries.
    /// </summary>
    private void HandleDeviceDetached(IAttachedDevice device)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceDeactivated for {ProductName}", LogLevel.Trace, device.ProductName);
        UnsubscribeAndRemoveDevice(device);
        if (device.WasActiveBeforeDetach)
        {
            HistoricizeDevice(device);
        }
        intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);

        // Worked case: device A with serial "S1" detaches while device B with "S1" is still
        // active; A is historicized, B is found here, and every historical "S1" entry, A's
        // included, is removed, so that serial stays listed only as active.
        if (AnyActiveDevicesWithSerialNumber(device))
        {
            RemoveHistoricalDevices(device);
        }

        RequestSaveToDatabase(device.DeviceId);
        DeviceDetached?.Invoke(device);
    }

    /// <summary>
    /// Unsubscribes before disposing, so a disposed device raises nothing further into this
    /// repository.
    /// </summary>
    private void UnsubscribeAndRemoveDevice(IAttachedDevice device)
    {
        device.Updated -= HandleDeviceUpdated;
        device.Activated -= HandleDeviceActivated;
        device.Detached -= HandleDeviceDetached;
        device.SettingChanged -= HandleDeviceSettingChanged;
        idToActiveDevice.Remove(device.DeviceId, out _);
        device.Dispose();
    }

    private void HandleDeviceUpdated(IAttachedDevice device)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceUpdated for {ProductName}", LogLevel.Trace, device.ProductName);
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Device {ProductName} updated in {DeviceState} state", device.ProductName, device.State);
        }

        // Updates from devices that are not active are neither saved nor re-raised.
        if (!device.Active)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("HandleDeviceUpdated executed for device {ProductName} (Device not active)", device.ProductName);
            }
            return;
        }

        RequestSaveToDatabase(device.DeviceId);
        DeviceUpdated?.Invoke(device);
    }

    /// <summary>
    /// Setting changes are re-raised for active devices only and, unlike updates, trigger no save.
    /// </summary>
    private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
    {
        using var perfLogger = new PerformanceLogger(logger, "HandleDeviceSettingChanged for {ProductName}", LogLevel.Trace, device.ProductName);
        if (!device.Active)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("HandleDeviceSettingChanged executed for device {ProductName} (Device not active)", device.ProductName);
            }
            return;
        }

        DeviceSettingChanged?.Invoke(device, setting);
    }

    private IAttachedDevice CreateDevice(DeviceNotificationData data)
    {
        using var perfLogger = new PerformanceLogger(logger, "RVV2 CreateDevice for {DeviceName}", LogLevel.Trace, data.Name);
        // Each device shares this repository's bus subscription and services.
        var device = new AttachedDevice(loggerFactory, deviceEnumeration, deviceOperations, deviceEvents,
            graphQlQuery, subscription, certificatesUtilities, lensDeviceIdOptions, hardwareProductDataProvider, clientContextProvider, serviceProvider, data.DeviceType);
        // Handlers are attached and the device is placed in the inactive map before Attach, so if
        // Attach activates it, HandleDeviceActivated sees the event and can remove it from that
        // map.
        device.Updated += HandleDeviceUpdated;
        device.Activated += HandleDeviceActivated;
        device.Detached += HandleDeviceDetached;
        device.SettingChanged += HandleDeviceSettingChanged;
        intermittentIdToInactiveDevice[device.IntermittentDeviceId] = device;

        // The live historical map is passed in, so the device can consult or change history while
        // attaching.
        device.Attach(data, idToHistoricalDevice);

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Device {ProductName} added in {DeviceState} state", device.ProductName, device.State);
        }

        return device;
    }

    private void HistoricizeDevice(IAttachedDevice device)
    {
        // Overwrites any existing historical entry with the same DeviceId.
        idToHistoricalDevice[device.DeviceId] = device.Historicize();
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Device {ProductName} historicized in {DeviceState} state",
                device.ProductName, device.State);
        }
    }

    public void RemoveHistoricalDevices()
    {
        // Blocks the calling thread until the load finishes; this is outside the try, so a failed
        // load is thrown to the caller rather than logged here.
        loadHistoricalDevicesTask.GetAwaiter().GetResult();
        using var perfLogger = new PerformanceLogger(logger: logger);
        try
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Removing historical devices from file database ");
            }

            if (!idToHistoricalDevice.Any())
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("No historical devices to remove");
                }
                return;
            }

            int count = idToHistoricalDevice.Count;
            // Count is read before Clear, so the logged number can differ from the number removed
            // if another thread changes the map in between.
            idToHistoricalDevice.Clear();

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("{DevicesCount} historical devices removed", count);
            }

            // A full save follows so the database no longer holds the cleared history.
            RequestSaveToDatabase();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An error occurred while removing historical devices from the device list");
        }
    }

    public bool RemoveHistoricalDevice(string deviceId)
    {
        // Blocks like the method above; the ID lookup is case-insensitive and a missing ID returns
        // false without saving.
        loadHistoricalDevicesTask.GetAwaiter().GetResult();
        using var perfLogger = new PerformanceLogger(logger, "RemoveHistoricalDevice for device ID {DeviceId}", LogLevel.Trace, deviceId);
        if (!idToHistoricalDevice.Remove(deviceId, out _))
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("RemoveHistoricalDevice executed for device ID {DeviceId} (Device not found)", deviceId);
            }
            return false;
        }
        RequestSaveToDatabase(deviceId);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("RemoveHistoricalDevice executed for device ID {DeviceId}", deviceId);
        }
        
        return true;

    }

    private void RemoveHistoricalDevices(IDevice device)
    {
        loadHistoricalDevicesTask.GetAwaiter().GetResult();
        // Matching is by serial number first because one physical device can leave historical
        // entries under more than one DeviceId.
        var devicesToRemove = FindHistoricalDevicesBySerialNumber(device);
        bool anyRemoved = false;

        // Remove all devices with matching serial number
        foreach (var deviceToRemove in devicesToRemove)
        {
            // HistoricalDeviceRemoved fires only when this call actually removed the entry, so a
            // concurrent removal never raises it twice.
            if (idToHistoricalDevice.TryRemove(deviceToRemove.DeviceId, out _))
            {
                anyRemoved = true;
                HistoricalDeviceRemoved?.Invoke(deviceToRemove);
            }
        }

        // If the device wasn't found by serial number, attempt to remove it by device ID
        if (!anyRemoved)
        {
            // The fallback raises the event with the device passed in, not with the stored
            // historical entry.
            if (idToHistoricalDevice.TryRemove(device.DeviceId, out _))
            {
                HistoricalDeviceRemoved?.Invoke(device);
            }
        }

        // Remove any potential left-over historical earbuds
        RemovePossibleLeftOverHistoricalEarbuds(device);
    }

    /// <summary>
    /// Collects historical entries tied to this device through its peer serial numbers; the HashSet
    /// merges devices matched by more than one rule.
    /// </summary>
    private void RemovePossibleLeftOverHistoricalEarbuds(IDevice device)
    {
        var devicesToRemove = new HashSet<IDevice>();

        // Rule one: historical devices that report the same charge case serial.
        if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber))
        {
            var chargeCaseDevices = idToHistoricalDevice
                .Where(d => d.Value?.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber == device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber)
                .Select(x => x.Value);
            devicesToRemove.UnionWith(chargeCaseDevices);
        }

        // Rule two: a historical device whose own serial equals this device's earbud peer serial;
        // for a left earbud "L1" listing peer "R1", the entry with serial "R1" is removed.
        if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber))
        {
            var earbudDevices = idToHistoricalDevice
                .Where(d => d.Value.Properties.SerialNumber == device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber)
                .Select(x => x.Value);
            devicesToRemove.UnionWith(earbudDevices);
        }

        // Rule three, the reverse of rule two: historical devices that list this device's serial
        // as their earbud peer, such as "R1" listing "L1".
        if (!string.IsNullOrEmpty(device?.Properties?.SerialNumber))
        {
            var earbudPeerDevices = idToHistoricalDevice
                .Where(d => d.Value?.Properties?.PeerDevices?.Earbud?.GenesSerialNumber == device.Properties.SerialNumber)
                .Select(x => x.Value);
            devicesToRemove.UnionWith(earbudPeerDevices);
        }

        // Remove all identified peer devices
        foreach (var peerDevice in devicesToRemove)
        {
            if (idToHistoricalDevice.TryRemove(peerDevice.DeviceId, out _))
            {
                HistoricalDeviceRemoved?.Invoke(peerDevice);
            }
        }
    }

    /// <summary>
    /// Returns a lazy query over a snapshot of the values; serials compare ordinally and
    /// case-sensitively, unlike the case-insensitive ID keys, and a null or empty serial matches
    /// nothing.
    /// </summary>
    private IEnumerable<IDevice> FindHistoricalDevicesBySerialNumber(IDevice device)
    {
        var serialNumber = device.Properties?.SerialNumber;
        if (string.IsNullOrEmpty(serialNumber)) return Enumerable.Empty<IDevice>();
        return idToHistoricalDevice.Values.Where(d => d.Properties.SerialNumber == serialNumber);
    }

    /// <summary>
    /// Returns false when the serial is null or empty, so such devices never trigger removal of
    /// history by serial number.
    /// </summary>
    private bool AnyActiveDevicesWithSerialNumber(IDevice device)
    {
        var serialNumber = device.Properties?.SerialNumber;
        if (string.IsNullOrEmpty(serialNumber)) return false;
        return idToActiveDevice.Values.Any(d => d.Properties.SerialNumber == serialNumber);
    }
}
