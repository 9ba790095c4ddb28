/*
 * Watches the DFU program-data folder for metadata JSON files and starts firmware updates on
 * matching connected devices. Device and setting events from the bus fill two concurrent caches
 * keyed by device id. A created or changed file, or the one-time scan after installation, is
 * debounced by path and read with retries on a background task. The matching devices, found by
 * PID, online state and differing firmware version, are then passed one by one to a freshly
 * resolved DFU handler. Every background task goes into a tracker, which ExecuteAsync waits on
 * with a timeout before it returns.
 */
using System.Collections.Concurrent;
using System.Globalization;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.WUSDfuExecution;

public class DfuMetadataWUSFilesWatcherBackgroundService : BackgroundService
{
    private const string ServiceName = "DfuMetadataWUSFilesWatcherBackgroundService";
    /// <summary>
    /// Latest device properties per device id; written by attach, update and enumeration events and
    /// never removed in this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new();
    /// <summary>
    /// Latest setting per device id; the whole dictionary is handed to each DFU handler call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Setting> deviceSettingData = new();
    private readonly TasksTracker tasksTracker = new();
    private readonly ILogger<DfuMetadataWUSFilesWatcherBackgroundService> logger;
    private readonly IFileSystem fileSystem;
    private readonly IFileSystemWatcher watcher;
    private readonly Dictionary<int, WUSFirmwareFileMetadata> wUSFirmwareFileMetadataList;
    /// <summary>
    /// Path to the last write time recorded for that file, used by ShouldMetadataFileBeHandled to
    /// drop repeated watcher events.
    /// </summary>
    private readonly Dictionary<string, DateTime> dateTimeDictionary = new();
    private bool isDisposed;

    private const string MetadataFileFilter = "dfuMetadata*.json";
    private readonly ISubscription subscription;
    private CancellationToken gracefulShutdownToken;
    private readonly IConfiguration configuration;
    private readonly ILoggerFactory loggerFactory;
    private readonly IServiceProvider serviceProvider;
    private readonly IKeyValueDatabase database;
    private readonly UiAppStarter notificationAppStarter;
    /// <summary>
    /// Read once here, unlike the other StandaloneDfu values, which are read again on each use, so
    /// only this one ignores configuration changes made after startup.
    /// </summary>
    private readonly double devicesReadyForWUSDfuRetryInSeconds;
    private readonly string observedPath;
    private readonly string firstDfuAfterInstallationDoneKey = "FirstDfuAfterInstallationDone";
    private readonly IEnvironmentProvider environmentProvider;

    public DfuMetadataWUSFilesWatcherBackgroundService(ILogger<DfuMetadataWUSFilesWatcherBackgroundService> logger,
        IConfiguration configuration,
        IOptions<ConstantsOptions> constantsOptions,
        IBus eventBus,
        IFileSystemWatcher fileSystemWatcher,
        IFileSystem fileSystem,
        ILoggerFactory loggerFactory,
        IServiceProvider serviceProvider,
        IKeyValueDatabase database,
        UiAppStarter notificationAppStarter,
        IEnvironmentProvider environmentProvider)
    {
        this.logger = logger;
        watcher = fileSystemWatcher;
        wUSFirmwareFileMetadataList = new Dictionary<int, WUSFirmwareFileMetadata>();
        this.fileSystem = fileSystem;
        this.configuration = configuration;
        this.loggerFactory = loggerFactory;
        this.serviceProvider = serviceProvider;
        this.database = database;
        this.notificationAppStarter = notificationAppStarter;

        devicesReadyForWUSDfuRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DevicesReadyForWUSDfuRetryInSeconds");
        observedPath = constantsOptions.Value.DfuProgramDataPath;

        // Handlers are registered in the constructor, before ExecuteAsync checks the feature flag;
        // ExecuteAsync's finally block disposes the subscription even on the early return.
        subscription = eventBus.Subscribe(ServiceName)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent);
        this.environmentProvider = environmentProvider;
    }

    public sealed override void Dispose()
    {
        // Dispose(true) frees the subscription and logger factory, and base.Dispose runs even on a
        // repeated call.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                subscription?.Dispose();
                loggerFactory?.Dispose();
            }
        }

        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken gracefulShutdown)
    {
        try
        {
            // With the feature flag off, the method returns before the watcher is configured, so
            // no file events or startup scan happen.
            if (!configuration.GetValue<bool>("StandaloneDfu:FireWhenAttached"))
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("WUS dfu (standalone dfu) turned off, ignoring DfuMetadataWUSFilesWatcherBackgroundService");
                }

                return;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting DfuMetadataWUSFilesWatcherBackgroundService");
            }

            // Stored so that the watcher callbacks and the retry loops, which run outside this
            // method, can see shutdown.
            gracefulShutdownToken = gracefulShutdown;

            watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.CreationTime;
            watcher.Path = observedPath;
            watcher.Created += OnDfuMetadataFileCreated;
            watcher.Changed += OnDfuMetadataFileChanged;
            watcher.Error += OnError;
            watcher.Filter = MetadataFileFilter;
            watcher.EnableRaisingEvents = true;

            // Runs after the watcher is enabled, so a file that arrives during startup can be
            // picked up both by the scan and by an event; the per-path debounce filters such
            // repeats.
            HandleWUSDfuMetadataAfterInstallation();

            // Blocks until the event subscription finishes, which is expected on shutdown; only
            // then is the tracker drained, up to the configured timeout.
            await tasksTracker.Add(subscription.WaitForEventsAsync(gracefulShutdownToken));
            tasksTracker.WaitForAllTasksToComplete(ShutdownTimeouts.DfuExecutionBackgroundService);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Finished executing DfuMetadataWUSFilesWatcherBackgroundService");
            }
        }
        finally
        {
            subscription.Dispose();
        }
    }

    private void HandleWUSDfuMetadataAfterInstallation()
    {
        // Any non-blank stored value means the first-install scan already ran for this database,
        // so it runs at most once.
        if (!string.IsNullOrWhiteSpace(database.Read(firstDfuAfterInstallationDoneKey)))
        {
            return;
        }

        database.Save(firstDfuAfterInstallationDoneKey, "true");
        notificationAppStarter.TryStartNotificationApp();

        var dfuMetadataFiles = fileSystem.EnumerateFiles(observedPath, MetadataFileFilter).ToList();
        // Reads and DFU run off the calling thread; within this task the files are handled one
        // after another.
        tasksTracker.Add(Task.Run(async () =>
        {
            var metadataFilesContent = new Dictionary<int, WUSFirmwareFileMetadata>();
            foreach (var dfuMetadataFile in dfuMetadataFiles)
            {
                if (ShouldMetadataFileBeHandled(dfuMetadataFile))
                {
                    var metadataFileContent = await TryReadMetadataFileContentAsync(dfuMetadataFile);
                    if (metadataFileContent != null)
                    {
                        // Keeps one metadata file per PID. A later file replaces the kept one only
                        // when Compare(kept, new) returns -1, e.g. two files for PID 5 leave a
                        // single entry that is used for one DFU pass.
                        if (!metadataFilesContent.ContainsKey(metadataFileContent.Pid))
                        {
                            metadataFilesContent[metadataFileContent.Pid] = metadataFileContent;
                        }
                        else if (VersionsHelper.Compare(metadataFilesContent[metadataFileContent.Pid].Version, metadataFileContent.Version) == -1)
                        {
                            metadataFilesContent[metadataFileContent.Pid] = metadataFileContent;
                        }
                    }
                }
            }

            foreach (var (_, metadataFile) in metadataFilesContent)
            {
                if (metadataFile != null)
                {
                    await StartDfuAsync(metadataFile);
                }
            }
        }));
    }

    public override async Task StopAsync(CancellationToken ungracefulShutdownToken)
    {
        if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Stopping DfuMetadataWUSFilesWatcherBackgroundService");
        }

        try
        {
            // Detaching the watcher handlers first stops new read tasks from being queued while
            // the base class cancels ExecuteAsync and waits for it.
            watcher.Created -= OnDfuMetadataFileCreated;
            watcher.Changed -= OnDfuMetadataFileChanged;
            watcher.Error -= OnError;

            await base.StopAsync(ungracefulShutdownToken);

            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Stopped DfuMetadataWUSFilesWatcherBackgroundService");
            }
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "Stopping DfuMetadataWUSFilesWatcherBackgroundService failed");
            }

            throw;
        }
    }
    
    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        UpdateDeviceDataDictionary(deviceAttached.Properties);
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        UpdateDeviceDataDictionary(deviceUpdated.Properties);
    }

    private void UpdateDeviceDataDictionary(DeviceData deviceData)
    {
        deviceIdToDeviceData[deviceData.DeviceId] = deviceData;
    }

    private void HandleDeviceSettingEvent(DeviceSettingValueRead settingValue)
    {
        // Overwrites any earlier setting, so the cache holds only the most recent value read for
        // each device.
        deviceSettingData.AddOrUpdate(settingValue.DeviceId, settingValue.Setting, (key, oldValue) => settingValue.Setting);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var device in devicesEnumerated.DevicesProperties)
        {
            // Only attached devices outside DFU mode are cached from an enumeration; attach and
            // update events are cached without this check.
            if (device.Attached && !device.DfuMode)
            {
                UpdateDeviceDataDictionary(device);
            }
        }
    }

    private void OnDfuMetadataFileChanged(object sender, FileSystemEventArgs e)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Dfu metadata file changed, name of the file: " + e.Name);
        }

        HandleWUSDfuMetadataFile(e.FullPath);
    }

    private void OnDfuMetadataFileCreated(object sender, FileSystemEventArgs e)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Dfu metadata file created, name of the file: " + e.Name);
        }

        HandleWUSDfuMetadataFile(e.FullPath);
    }

    private void HandleWUSDfuMetadataFile(string path)
    {
        // Debounced events are dropped here before any task is created.
        if (!ShouldMetadataFileBeHandled(path))
        {
            return;
        }

        tasksTracker.Add(Task.Run(async () =>
        {
            var metadataFile = await TryReadMetadataFileContentAsync(path);
            if (metadataFile != null)
            {
                await StartDfuAsync(metadataFile);
            }
        }));
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        if (logger.IsEnabled(LogLevel.Error))
        {
            logger.LogError($"Error during watching for dfu file metadata, ex: {e.GetException()}");
        }
    }

    private async Task<WUSFirmwareFileMetadata> TryReadMetadataFileContentAsync(string fullPath)
    {
        // Both values are read on every call. With retry 2 and max 10, the counter goes 4, 6, 8,
        // 10, 12 after each wait, so there are five waits and five failed reads before the drop at
        // 12.
        var dfuMetadataFileInUseRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DfuMetadataFileInUseRetryInSeconds");
        var dfuMetadataFileInUseMaxRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DfuMetadataFileInUseMaxRetryInSeconds");
        var tmpDfuMetadataRetry = dfuMetadataFileInUseRetryInSeconds;

        WUSFirmwareFileMetadata metadataContent;
        while (!TryReadDfuMetadata(fullPath, out metadataContent))
        {
            // Shutdown ends the loop with metadataContent still null, so callers get null and skip
            // the DFU.
            if (gracefulShutdownToken.IsCancellationRequested)
            {
                break;
            }

            // This delay takes no token, so shutdown is noticed only after the current wait ends.
            await Task.Delay(TimeSpan.FromSeconds(dfuMetadataFileInUseRetryInSeconds));
            tmpDfuMetadataRetry += dfuMetadataFileInUseRetryInSeconds;
            if (tmpDfuMetadataRetry > dfuMetadataFileInUseMaxRetryInSeconds)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Dfu metadata file in use, waiting has timeout, dropping");
                }

                break;
            }
        }

        return metadataContent;
    }
    
    private bool TryReadDfuMetadata(string fullPath, out WUSFirmwareFileMetadata metadataContent)
    {
        try
        {
            // Read failures never throw out of this method: a file held by another process and any
            // other error both return false, which makes the caller retry either way.
            metadataContent = WUSMetadataFileHandler.ReadDfuMetadataFromFile(fileSystem, fullPath);
        }
        catch (IOException ex) when (ex.HResult == -2147024864)
        {
            // The process cannot access the file because it is being used by another process
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("File is in use by other process");
            }

            metadataContent = null;
            return false;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"Error reading dfu metadata: {ex}");
            }

            metadataContent = null;
            return false;
        }

        return true;
    }

    private async Task StartDfuAsync(WUSFirmwareFileMetadata metadataFile)
    {
        try
        {
            // Waits up to the configured time for matching devices; cancellation during that wait
            // throws TaskCanceledException, which the catch below ignores.
            var devices = await GetListOfDevicesForMetadataAsync(metadataFile);

            if (devices.Count == 0)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Matching devices not found after retrying, ignoring dfu");
                }

                return;
            }

            // A configured delay before each device, including the first, so N devices wait N
            // times this value in total.
            var additionalDelayBeforeDfuTimeSpan = TimeSpan.FromSeconds(configuration.GetValue<double>("StandaloneDfu:AdditionalDelayBeforeDfuInSeconds"));

            if (gracefulShutdownToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var deviceData in devices)
            {
                await Task.Delay(additionalDelayBeforeDfuTimeSpan, gracefulShutdownToken);
                // A new handler is resolved for each device, because IWUSDfuHandler is registered
                // as transient.
                await serviceProvider.GetRequiredService<WUSDfuExecution.IWUSDfuHandler>().TryScheduleDfuForDeviceAsync(subscription, deviceData, metadataFile, deviceSettingData, gracefulShutdownToken);
            }
        }
        catch (TaskCanceledException)
        {
        }
    }

    private async Task<List<DeviceAttached>> GetListOfDevicesForMetadataAsync(WUSFirmwareFileMetadata metadataFile)
    {
        // The first lookup happens before any wait, so devices already cached are used at once.
        var devices = GetDevicesListForWUSDfu(metadataFile.Pid, metadataFile.Version);
        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"For metadata file with pid: {metadataFile.Pid} & state Online & firmware version: {metadataFile.Version} we found {devices.Count} devices");
        }

        var devicesNotReadyForWUSDfuMaxRetryTimeInSeconds = configuration.GetValue<double>("StandaloneDfu:DevicesNotReadyForWUSDfuMaxRetryTimeInSeconds");
        var counter = 1;
        // With 60 seconds max and a 5 second retry, maxAttempts is 12. The counter runs 1 to 12
        // with a wait after each, giving 13 lookups in total before the drop when the counter
        // reaches 13.
        var maxAttempts = devicesNotReadyForWUSDfuMaxRetryTimeInSeconds / devicesReadyForWUSDfuRetryInSeconds;
        // Stops as soon as any device matches, or on shutdown, in which case the last, possibly
        // empty, list is returned.
        while (!devices.Any() && !gracefulShutdownToken.IsCancellationRequested)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Trying to do WUS Dfu, no matching devices currently, waiting for devices");
            }

            if (counter > maxAttempts)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Can't find any matching devices for dfu metadata, waiting has timeout, dropping");
                }

                break;
            }

            // Uses the shutdown token, so shutdown here ends the wait with TaskCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(devicesReadyForWUSDfuRetryInSeconds), gracefulShutdownToken);
            devices = GetDevicesListForWUSDfu(metadataFile.Pid, metadataFile.Version);
            counter++;
        }

        return devices;
    }

    private bool ShouldMetadataFileBeHandled(string fullPath)
    {
        // Without a recorded time, or with one older than five seconds, the file is processed and
        // its current write time is stored.
        if (dateTimeDictionary.TryGetValue(fullPath, out var lastOnChangedCalledTime))
        {
            // This holds when the recorded write time is within the last five seconds, so repeated
            // events for one write are skipped; only the stored write time is refreshed.
            if (lastOnChangedCalledTime > DateTime.Now - TimeSpan.FromSeconds(5))
            {
                dateTimeDictionary[fullPath] = fileSystem.GetLastWriteTime(fullPath);
                return false;
            }
        }

        // The file's last write time is stored rather than the current clock, so an old file's
        // first event is followed by later events being accepted again.
        dateTimeDictionary[fullPath] = fileSystem.GetLastWriteTime(fullPath);
        return true;
    }

    private List<DeviceAttached> GetDevicesListForWUSDfu(int metadataFirmwarePid, string metadataFirmwareFileVersion)
    {
        // Device PIDs are parsed as hexadecimal, so "0A3F" becomes 2623. Unparsable values map to
        // -1 and match no real PID.
        var pidRelatedDevices = deviceIdToDeviceData.Values.Where(x => (int.TryParse(x.Pid, NumberStyles.AllowHexSpecifier, null, out int pidValue) ? pidValue : -1) == metadataFirmwarePid);

        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"For metadata file with pid: {metadataFirmwarePid} we found {pidRelatedDevices.Count()} devices");
        }

        if (!pidRelatedDevices.Any())
        {
            return new List<DeviceAttached>();
        }

        // Devices that are not Online are ignored, even when their PID matches.
        var onlineDevices = pidRelatedDevices.Where(x => x.State == DeviceState.Online);

        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"For metadata file with pid: {metadataFirmwarePid} & state Online we found {onlineDevices.Count()} devices");
        }

        return !onlineDevices.Any()
            ? new List<DeviceAttached>()
            : onlineDevices.Where(x => x.FirmwareVersion != metadataFirmwareFileVersion).Select(x => new DeviceAttached { Properties = x }).ToList();
    }
}
