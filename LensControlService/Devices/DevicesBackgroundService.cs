/*
 * Connects the device repository and device library to the event bus, in both directions. The
 * constructor maps each bus request type to a handler. InitializeAsync hooks the repository and
 * library events and then loads the library, and ShutdownAsync unhooks them and disposes the
 * repository. Repository events such as attach, update, detach, enumeration and setting changes
 * are logged and republished as bus events. Bus requests look up the device by id in the
 * repository, act on it, and usually publish a reply or error event. DFU status changes move a
 * device through preparing, releasing and stuck-in-DFU states, and can complete a detach that was
 * put off while DFU ran.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using DeviceSettingUpdated = LensControlService.Events.Devices.Settings.DeviceSettingUpdated;

namespace LensControlService.Devices;

/// <summary>
/// Holds no device objects of its own: each handler fetches the device from devicesRepository by id
/// at the moment it runs.
/// </summary>
public class DevicesBackgroundService : EventHandlingBackgroundService
{
  private readonly IDeviceLibrary deviceLibrary;
  /// <summary>
  /// A single-value read request for a name in this set is dropped with no reply and no error
  /// event. The lookup uses the default string comparer, so it is case-sensitive.
  /// </summary>
  private readonly FrozenSet<string> excludedDeviceSettings = new List<string> { "Product Images" }.ToFrozenSet();
  private readonly IDevicesRepository devicesRepository;
  private readonly Device.Certificates.ICertificatesUtilities certificatesUtilities;

  public DevicesBackgroundService(
    ILogger<DevicesBackgroundService> logger,
    IBus eventBus,
    IDeviceLibrary deviceLibrary,
    IDevicesRepository devicesRepository,
    Device.Certificates.ICertificatesUtilities certificatesUtilities)
    : base(logger, nameof(DevicesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
  {
    this.logger = logger;
    this.deviceLibrary = deviceLibrary;
    this.devicesRepository = devicesRepository;
    this.certificatesUtilities = certificatesUtilities;

    // Handlers that return Task are registered with RegisterNonBlocking and synchronous ones with
    // RegisterBlocking.
    subscription.RegisterNonBlocking<DeviceSettingsRequested>(HandleGetDeviceSettingsAsync);
    subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(HandleUpdateDeviceSettingAsync);
    subscription.RegisterBlocking<DeviceRebootRequested>(HandleDeviceRebootRequested);
    subscription.RegisterBlocking<DeviceResetRequested>(HandleDeviceResetRequested);
    subscription.RegisterNonBlocking<DeviceSettingValueRequested>(HandleGetDeviceSettingAsync);
    subscription.RegisterBlocking<DeviceLibraryLogRequested>(HandleGetLoggingConfiguration);
    subscription.RegisterBlocking<DeviceLibrarySetLogRequested>(HandleSetLoggingConfiguration);
    subscription.RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);
    subscription.RegisterNonBlocking<DeviceListCleanupRequested>(HandleRequestDeviceListCleanupAsync);
    subscription.RegisterBlocking<DeviceRemovalRequested>(HandleDeviceRemoval);
    subscription.RegisterBlocking<DeviceStuckInDfu>(HandleDeviceStuckInDfu);
    subscription.RegisterBlocking<SetPrimaryDeviceRequested>(HandleSetPrimaryDeviceRequested);
    subscription.RegisterBlocking<GetPrimaryDeviceRequested>(HandleGetPrimaryDeviceRequested);
    subscription.RegisterBlocking<AERSSettingsReceived>(HandleSendAERSSettings);
    subscription.RegisterNonBlocking<DeviceStatusUpdate>(HandleDeviceStatusUpdateAsync);
  }

  protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
  {
    // These are attached before LoadDeviceLibraryAsync runs, so repository and call-control events
    // raised while the library initializes already have handlers.
    devicesRepository.DevicesEnumerated += HandleDevicesEnumerated;
    devicesRepository.DeviceAttached += HandleDeviceAttached;
    devicesRepository.DeviceUpdated += HandleDeviceUpdated;
    devicesRepository.DeviceDetached += HandleDeviceDetached;
    devicesRepository.DeviceSettingChanged += HandleDeviceSettingChanged;
    devicesRepository.HistoricalDeviceRemoved += HandleHistoricalDeviceRemoved;
    deviceLibrary.CallControlEventReceived += HandleCallControl;

    await LoadDeviceLibraryAsync(gracefulShutdownToken);
  }

  protected override async Task ShutdownAsync(CancellationToken gracefulShutdownToken)
  {
    // Every handler attached in InitializeAsync is removed here. The repository is disposed only
    // after its handlers are gone.
    deviceLibrary.CallControlEventReceived -= HandleCallControl;

    devicesRepository.DevicesEnumerated -= HandleDevicesEnumerated;
    devicesRepository.DeviceAttached -= HandleDeviceAttached;
    devicesRepository.DeviceUpdated -= HandleDeviceUpdated;
    devicesRepository.DeviceDetached -= HandleDeviceDetached;
    devicesRepository.DeviceSettingChanged -= HandleDeviceSettingChanged;
    devicesRepository.HistoricalDeviceRemoved -= HandleHistoricalDeviceRemoved;
    devicesRepository.Dispose();

    // There is no asynchronous work here; this await only completes the async method.
    await Task.CompletedTask;
  }

  private void PublishCallControlEvent<T>(string notificationParams) where T : IEvent
  {
    // A JSON payload of literal null deserializes to null, and nothing is published. Malformed
    // JSON throws JsonException back to whatever raised the library event.
    T? deserialized = JsonSerializer.Deserialize<T>(notificationParams, DefaultJsonOptions.Deserialize);
    if (deserialized is not null)
    {
      subscription.Publish(deserialized);
    }
  }

  private void HandleCallControl(BusCallControlCommands notificationName, string notificationParams)
  {
    // Each listed notification is turned into the bus event of the matching type. Any notification
    // name not listed falls through and is ignored without a log.
    switch (notificationName)
    {
      case BusCallControlCommands.PrimaryDeviceChanged:
        PublishCallControlEvent<PrimaryDeviceUpdated>(notificationParams);
        break;
      case BusCallControlCommands.TwaEvent:
        PublishCallControlEvent<TwaEventOccurred>(notificationParams);
        break;
      case BusCallControlCommands.AcousticIncident:
        PublishCallControlEvent<AcousticIncidentOccurred>(notificationParams);
        break;
      case BusCallControlCommands.CallStateUpdated:
        PublishCallControlEvent<CallStateUpdated>(notificationParams);
        break;
      case BusCallControlCommands.LinkQualityEvent:
        PublishCallControlEvent<LinkQualityEventOccurred>(notificationParams);
        break;
      case BusCallControlCommands.ConversationAnalyticsEvent:
        PublishCallControlEvent<ConversationAnalyticsEventOccurred>(notificationParams);
        break;
      case BusCallControlCommands.SoftphoneInCallUpdated:
        PublishCallControlEvent<SoftphoneInCallUpdated>(notificationParams);
        break;
    }
  }

  private void HandleDeviceAttached(Device.IAttachedDevice device)
  {
    // Failures are logged and not passed back to the repository code that raised the event.
    try
    {
      logger.LogInformation("[{DeviceId}] Attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
      logger.LogDebug("[{DeviceId}] Attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

      // DeviceAttached is published before the metadata read starts, so subscribers learn of the
      // device before its DeviceSettingsMetadataRead arrives.
      subscription.Publish(new DeviceAttached { Properties = device.Properties });

      StartReadingDeviceSettings(device);
    }
    catch (Exception exception)
    {
      logger.LogError(exception, "[{DeviceId}] Attaching device failed", device.DeviceId);
    }
  }

  private void HandleDeviceUpdated(Device.IAttachedDevice device)
  {
    // Unlike attach and detach, this handler has no try/catch, so an exception here reaches the
    // code that raised DeviceUpdated.
    logger.LogInformation("[{DeviceId}] Updated \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
    logger.LogDebug("[{DeviceId}] Updated {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

    PublishDeviceUpdated(device);

    StartReadingDeviceSettings(device);
  }

  private void HandleDeviceSettingChanged(Device.IAttachedDevice device, Setting setting)
  {
    logger.LogDebug("[{DeviceId}] Setting \"{SettingName}\" changed to \"{Setting}\"", device.DeviceId, setting.Name, setting);
    // Pushed changes reuse DeviceSettingValueRead, the same event HandleGetDeviceSettingAsync
    // publishes for explicit reads.
    subscription.Publish(new DeviceSettingValueRead
    {
      DeviceId = device.DeviceId,
      Setting = setting
    });
  }

  private void HandleDeviceDetached(Device.IAttachedDevice device)
  {
    try
    {
      logger.LogInformation("[{DeviceId}] Detached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
      // Collects every cache key with this device id into a list first, then removes them one by
      // one. TryRemove simply skips a key that is already gone.
      DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache
        .Where(x => x.Key.DeviceId == device.DeviceId)
        .Select(x => x.Key)
        .ToList()
        .ForEach(x => DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.TryRemove(x, out _));
      subscription.Publish(new DeviceDetached { Properties = device.Properties });
    }
    catch (Exception exception)
    {
      logger.LogError(exception, "[{DeviceId}] Detaching device failed", device.DeviceId);
    }
  }

  private void HandleHistoricalDeviceRemoved(Device.IDevice device)
  {
    logger.LogInformation("[{DeviceId}] Removed historical device", device.DeviceId);

    subscription.Publish(new HistoricalDeviceRemoved { DeviceId = device.DeviceId });
  }

  // Called from the subscription pool, which processes events on the bus one at a time,
  // allowing this to be synchronous without blocking other events from being processed concurrently
  public void HandleDfuStatusChanged(DfuStatusChanged dfuStatusChanged)
  {
    try
    {
      // Trace for Preparing on a non-Bluetooth device: PrepareBeforeDfu runs, then DeviceUpdated
      // is published, then PrepareForDfu runs, then DeviceUpdated is published again. For Failed,
      // the device is released, DeviceUpdated goes out if it is not Bluetooth, and a blocked
      // detach is finalized.
      Device.IAttachedDevice foundAttachedDevice = devicesRepository.GetAttachedDevice(dfuStatusChanged.DeviceId);

      // Preparing runs in two stages. PrepareBeforeDfu and its update happen here, and
      // PrepareForDfu follows inside ProcessDfuStatus.
      if (dfuStatusChanged.ScheduleStatus == DfuStatus.Preparing)
      {
        foundAttachedDevice.PrepareBeforeDfu();
        PublishDeviceUpdated(foundAttachedDevice);
      }

      bool dfuEnded = ProcessDfuStatus(foundAttachedDevice, dfuStatusChanged);

      // ProcessDfuStatus has no case for Releasing, so it returns false for it. The only effect of
      // Releasing is this recovery, and only for a device already in the StuckInDfu state.
      if (dfuStatusChanged.ScheduleStatus == DfuStatus.Releasing && foundAttachedDevice.State == DeviceState.StuckInDfu)
      {
        foundAttachedDevice.StuckInDfuRecoveredToDfu();
        PublishDeviceUpdated(foundAttachedDevice);
      }

      // Releasing is left out here so that it publishes at most one DeviceUpdated, from the branch
      // above.
      if (dfuStatusChanged.ScheduleStatus != DfuStatus.Releasing)
      {
        PublishDeviceUpdatedIfNotBluetooth(foundAttachedDevice);
      }


      // A device whose detach was blocked is finalized only after ProcessDfuStatus reports the DFU
      // ended. A release that throws skips this step.
      if (dfuEnded && foundAttachedDevice.DetachWasBlocked)
      {
        devicesRepository.FinalizeDetachDevice(foundAttachedDevice);
      }
    }
    catch (ArgumentException ex)
    {
      logger.LogError(ex, "[{DeviceId}] Not found during DFU status change", dfuStatusChanged.DeviceId);
    }
    catch (Exception exception)
    {
      logger.LogError(exception, "[{DeviceId}] Failed to handle DFU status change", dfuStatusChanged.DeviceId);
    }
  }

  /// <summary>
  /// Returns true only when the device was released. NotScheduled, Starting and Failed always
  /// release. Running releases only when FailedToStartStatus is not None; for example, Running with
  /// None returns false and leaves the device as it is. Preparing and all other statuses return
  /// false.
  /// </summary>
  private bool ProcessDfuStatus(Device.IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
  {
    bool result = false;
    switch (dfuStatusChanged.ScheduleStatus)
    {
      case DfuStatus.Preparing:
        HandlePreparingDevice(device, dfuStatusChanged);
        break;
      case DfuStatus.NotScheduled:
      case DfuStatus.Starting or DfuStatus.Failed:
        HandleReleasingDevice(device, dfuStatusChanged);
        result =  true;
        break;
      case DfuStatus.Running:
        if (dfuStatusChanged.FailedToStartStatus != LensServiceApi.Messages.DfuFailedToStartEvents.None)
        {
          HandleReleasingDevice(device, dfuStatusChanged);
          result =  true;
        }
        break;
    }
    return result;
  }

  private void HandleReleasingDevice(Device.IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
  {
    try
    {
      // Rethrowing after the log makes HandleDfuStatusChanged skip its later publish and
      // finalize-detach steps.
      device.ReleaseFromDfu();
      logger.LogInformation("[{DeviceId}] Released from DFU, switched state back to \"Online\" while awaiting restart", dfuStatusChanged.DeviceId);
    }
    catch (Exception exception)
    {
      logger.LogError(exception, "[{DeviceId}] Failed to release from DFU", dfuStatusChanged.DeviceId);
      throw;
    }
  }

  /// <summary>
  /// Publishes two events: a DFU failure tied to the request id, and a general ErrorOccurred. The
  /// message prefers the inner exception, so a wrapper exception with inner message "timeout"
  /// reports "timeout".
  /// </summary>
  private void HandlePreparingDeviceFailed(Guid dfuRequestId, Device.IAttachedDevice device, Exception ex )
  {
    subscription.Publish(new PreparingForDfuFailed
    {
      DfuRequestId = dfuRequestId,
      DeviceId = device.DeviceId
    });
    subscription.Publish(new ErrorOccurred
    {
      Source = ErrorSource.Device,
      Code = ErrorCode.DeviceFailedToPrepareForUpdate,
      Message = ex.InnerException?.Message ?? ex.Message
    });
  }

  private void HandlePreparingDevice(Device.IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
  {
    try
    {
      device.PrepareForDfu();
      logger.LogInformation("[{DeviceId}] Prepared for DFU", dfuStatusChanged.DeviceId);
    }
    catch (Exception exception)
    {
      // The failure events are published before the log and the rethrow, so subscribers hear of
      // the failure even though the outer handler swallows the exception.
      HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, device, exception);

      logger.LogError(exception, "[{DeviceId}] Failed to prepare for DFU, switching DFU status to \"Failed\"", dfuStatusChanged.DeviceId);
      throw;
    }
  }

  private void PublishDeviceUpdatedIfNotBluetooth(Device.IAttachedDevice device)
  {
    // Bluetooth DFU devices skip only the trailing update in HandleDfuStatusChanged. They still
    // get the updates from the Preparing, Releasing-recovery and stuck-in-DFU paths.
    if (device.Properties.DfuProtocol != DeviceDfuProtocol.Bluetooth)
    {
      PublishDeviceUpdated(device);
    }
  }

  private async Task LoadDeviceLibraryAsync(CancellationToken cancellationToken)
  {
    // Runs on the thread pool with CancellationToken.None. The shutdown token is checked once on
    // entry and then passed only to the library's InitializeAsync. A token already cancelled at
    // that point returns silently and publishes no DeviceLibraryLoaded.
    await Task.Run(() =>
    {
      if (cancellationToken.IsCancellationRequested)
      {
        return;
      }

      try
      {
        // The library's initialization task is handed to tasksTracker and not awaited, so
        // GetVersion is called while that task may still be running.
        tasksTracker.Add(deviceLibrary.InitializeAsync(cancellationToken));

        string version = deviceLibrary.GetVersion();

        // A null, empty or whitespace version counts as a failed load.
        if (string.IsNullOrWhiteSpace(version))
        {
          throw new Exception("Library version is empty");
        }

        subscription.Publish(new DeviceLibraryLoaded { Version = version });
        logger.LogInformation("Loaded device library: {Version}", version);

      }
      catch (Exception ex)
      {
        // Every failure, including the empty-version one, is wrapped in this exception. It then
        // propagates out of InitializeAsync.
        throw new Exception("Could not load device library", ex);
      }

    }, CancellationToken.None);
  }

  private void HandleDevicesEnumerated(IEnumerable<Device.IAttachedDevice> devices)
  {
    // Historical devices are only logged. Attached devices are also logged, and each one starts a
    // metadata read.
    IEnumerable<Device.IDevice> historicalDevices = devicesRepository.GetHistoricalDevices();
    foreach (Device.IDevice historicalDevice in historicalDevices)
    {
      logger.LogInformation("[{DeviceId}] Found historical \"{DeviceProductName}\"", historicalDevice.DeviceId, historicalDevice.Properties.ProductName);
      logger.LogDebug("[{DeviceId}] Found historical {DeviceProperties}", historicalDevice.DeviceId, JsonSerializer.Serialize(historicalDevice.Properties, DefaultJsonOptions.SerializeForLogs));
    }

    foreach (Device.IAttachedDevice device in devices)
    {
      logger.LogInformation("[{DeviceId}] Found attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
      logger.LogDebug("[{DeviceId}] Found attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

      StartReadingDeviceSettings(device);
    }

    // The returned task is not awaited, so this handler returns before the repository list is
    // fetched and DevicesEnumerated is published.
    PublishDevicesEnumeratedAsync();
  }

  private async Task PublishDevicesEnumeratedAsync()
  {
    // Publishes the repository's full device list in one event. It is used after enumeration and
    // after a historical device is removed.
    IImmutableList<DeviceData> allDevicesProperties = await devicesRepository.GetAllDevicesPropertiesAsync(gracefulShutdownToken);
    var devicesEnumerated = new DevicesEnumerated { DevicesProperties = allDevicesProperties };

    logger.LogDebug("Devices have been listed: {DevicesEnumerated}", JsonSerializer.Serialize(devicesEnumerated, DefaultJsonOptions.SerializeForLogs));
    subscription.Publish(devicesEnumerated);
  }

  private async Task HandleGetDeviceSettingsAsync(DeviceSettingsRequested incomingEvent)
  {
    logger.LogInformation("[{DeviceId}] Reading all settings", incomingEvent.DeviceId);

    try
    {
      Device.IAttachedDevice device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
      IImmutableList<Setting> readSettings;
      // Bulk reading takes a single call, and any failure loses the whole request. The per-setting
      // path reads metadata first and then each value by name.
      if (device.SupportsBulkSettingsReading)
      {
        using (new PerformanceLogger(logger, "Get all settings for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
        {
          readSettings = [.. await device.GetSettingsAsync(gracefulShutdownToken)];
        }
      }
      else
      {
        using (new PerformanceLogger(logger, "Get all settings without bulk reading for {DeviceId}", LogLevel.Trace, incomingEvent.DeviceId))
        {
          IReadOnlyList<Setting> allMetadata = await device.GetSettingsMetadataAsync(gracefulShutdownToken);
          List<Setting> settingsRead = [];
          foreach (Setting settingMetadata in allMetadata)
          {
            try
            {
              Setting setting = await device.GetSettingAsync(settingMetadata.Name, gracefulShutdownToken);
              settingsRead.Add(setting);
            }
            catch (Exception exception)
            {
              // A failed single read is logged and skipped. For example, 20 metadata entries with
              // 2 failed reads publish 18 settings and log a count of 18.
              logger.LogError(exception, "[{DeviceId}] Failed to read setting during all settings reading. Failed to read {Name}", incomingEvent.DeviceId, settingMetadata.Name);
            }
          }

          readSettings = [.. settingsRead];
        }
      }

      subscription.Publish(new DeviceSettingsRead
      {
        DeviceId = incomingEvent.DeviceId,
        SerialNumber = device.SerialNumber,
        Settings = readSettings,
        LensDeviceId = device.LensDeviceId
      });

      logger.LogInformation("[{DeviceId}] Read {SettingsCount} settings values", device.DeviceId, readSettings.Count);
    }
    catch (Exception exception)
    {
      // A failure outside the per-setting loop, such as an unknown device or a failed bulk or
      // metadata read, publishes no DeviceSettingsRead at all.
      logger.LogError(exception, "[{DeviceId}] Failed to read all settings", incomingEvent.DeviceId);
    }
  }

  private async Task HandleUpdateDeviceSettingAsync(DeviceSettingUpdateRequested incomingEvent)
  {
    logger.LogInformation("[{DeviceId}] Updating setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

    try
    {
      Device.IAttachedDevice device = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
      // When the request has no value, no compound value and is not in auto mode, the current
      // value is read synchronously with .Result and written back unchanged. In every other case
      // SettingValue is passed as it is; for example, AutoMode true with both values null sends
      // null with AutoMode true.
      object? settingValue = incomingEvent.SettingValue is null && incomingEvent.SettingValueCompound is null && !incomingEvent.AutoMode
        ? device.GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken).Result.Value
        : incomingEvent.SettingValue;

      await device.SetSettingAsync(
        incomingEvent.SettingName,
        settingValue,
        incomingEvent.SettingValueCompound,
        incomingEvent.AutoMode,
        gracefulShutdownToken);

      subscription.Publish(new DeviceSettingUpdated
      {
        DeviceId = incomingEvent.DeviceId,
        SettingName = incomingEvent.SettingName,
        Status = true
      });

      logger.LogDebug("[{DeviceId}] Updated {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "[{DeviceId}] Failed to update setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
      // Success and failure both reply with DeviceSettingUpdated. Status tells them apart, and
      // ErrorDesc is filled only on failure.
      subscription.Publish(new DeviceSettingUpdated
      {
        DeviceId = incomingEvent.DeviceId,
        SettingName = incomingEvent.SettingName,
        ErrorDesc = ex.InnerException?.Message ?? ex.Message,
        Status = false
      });
    }
  }

  private void HandleDeviceRebootRequested(DeviceRebootRequested incomingEvent)
  {
    logger.LogInformation("[{DeviceId}] Rebooting device", incomingEvent.DeviceId);

    try
    {
      devicesRepository.GetAttachedDevice(incomingEvent.DeviceId).Reboot();
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "[{DeviceId}] Failed to reboot", incomingEvent.DeviceId);
    }
  }

  private void HandleDeviceResetRequested(DeviceResetRequested incomingEvent)
  {
    logger.LogInformation("[{DeviceId}] Resetting device", incomingEvent.DeviceId);

    try
    {
      devicesRepository.GetAttachedDevice(incomingEvent.DeviceId).Reset();
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "[{DeviceId}] Failed to reset", incomingEvent.DeviceId);
    }
  }

  private async Task HandleGetDeviceSettingAsync(DeviceSettingValueRequested incomingEvent)
  {
    // This check runs before the log line, so excluded names leave no trace at all.
    if (excludedDeviceSettings.Contains(incomingEvent.SettingName))
    {
      return;
    }

    logger.LogInformation("[{DeviceId}] Getting {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);

    try
    {
      Setting setting = await devicesRepository.GetAttachedDevice(incomingEvent.DeviceId)
        .GetSettingAsync(incomingEvent.SettingName, gracefulShutdownToken);

      subscription.Publish(new DeviceSettingValueRead
      {
        DeviceId = incomingEvent.DeviceId,
        Setting = setting
      });

      logger.LogDebug("[{DeviceId}] Read {SettingName} setting value of \"{Value}\"", incomingEvent.DeviceId, incomingEvent.SettingName, setting.ToString());
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "[{DeviceId}] Failed to read {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
      // Unlike the other handlers, this message uses only the outer exception's message, prefixed
      // with the setting name.
      subscription.Publish(
        new ErrorOccurred
        {
          Source = ErrorSource.Service,
          Message = "Failed to read \"" + incomingEvent.SettingName + "\" setting: " + ex.Message,
          Code = ErrorCode.ServiceFailedToReadSetting,
        }
      );
    }
  }

  private void HandleGetLoggingConfiguration(DeviceLibraryLogRequested incomingEvent)
  {
    logger.LogInformation("Reading device library logging configuration");
    try
    {
      Utilities.DeviceStructures.Log log = deviceLibrary.GetLoggingConfiguration();

      // A failed read is only logged and publishes no DeviceLibraryLogRetrieved. The setter below
      // publishes nothing, whether it succeeds or fails.
      subscription.Publish(new DeviceLibraryLogRetrieved
      {
        Path = log.Path, LogLevel = log.LogLevel
      });
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to read device library logging configuration");
    }
  }

  private void HandleSetLoggingConfiguration(DeviceLibrarySetLogRequested incomingEvent)
  {
    logger.LogInformation("Writing device library logging configuration");
    try
    {
      deviceLibrary.SetLoggingConfiguration(incomingEvent.Path, incomingEvent.LogLevel);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to write device library logging configuration");
    }
  }

  private void StartReadingDeviceSettings(Device.IAttachedDevice device)
  {
    // The read runs in the background and is tracked by tasksTracker. Errors are logged inside it,
    // so the tracked task does not fault. Each attach, update and enumeration starts a new read
    // and publishes its own DeviceSettingsMetadataRead.
    tasksTracker.Add(Task.Run(async () =>
    {
      logger.LogInformation("[{DeviceId}] Start reading settings metadata", device.DeviceId);
      try
      {
        IReadOnlyList<Setting> settings = await device.GetSettingsMetadataAsync(gracefulShutdownToken);
        subscription.Publish(new DeviceSettingsMetadataRead
        {
          DeviceId = device.DeviceId,
          SettingsMetadata = [.. settings]
        });

        logger.LogInformation("[{DeviceId}] Read {SettingsMetadataCount} settings metadata", device.DeviceId, settings.Count);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{DeviceId}] Failed to read settings metadata", device.DeviceId);
      }
    }));
  }

  private async Task HandleRequestDeviceListCleanupAsync(DeviceListCleanupRequested incomingEvent)
  {
    // Removes all historical devices and replies with the list that remains. There is no
    // try/catch, so failures propagate to the subscription.
    devicesRepository.RemoveHistoricalDevices();
    subscription.Publish(new DeviceListCleaned { DevicesProperties = await devicesRepository.GetAllDevicesPropertiesAsync(gracefulShutdownToken) });
  }

  private void HandleDeviceRemoval(DeviceRemovalRequested incomingEvent)
  {
    // DeviceDeleted is published before removal and whether or not the id was historical. When
    // RemoveHistoricalDevice returns false, DeviceDeleted is the only event sent.
    subscription.Publish(new DeviceDeleted { DeviceId = incomingEvent.DeviceId, });

    if (devicesRepository.RemoveHistoricalDevice(incomingEvent.DeviceId))
    {
      PublishDevicesEnumeratedAsync();
    }
  }

  private void HandleDeviceStuckInDfu(DeviceStuckInDfu incomingEvent)
  {
    try
    {
      Device.IAttachedDevice foundAttachedDevice = devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
      // Puts the device in the StuckInDfu state that a later Releasing status checks for in
      // HandleDfuStatusChanged.
      foundAttachedDevice.StuckInDfu();

      PublishDeviceUpdated(foundAttachedDevice);
    }
    catch (Exception exception)
    {
      logger.LogError(exception, "[{DeviceId}] Failed to pass stuck in dfu status", incomingEvent.DeviceId);
    }
  }

  private async Task HandleDeviceStatusUpdateAsync(DeviceStatusUpdate deviceStatusUpdate)
  {
    logger.LogInformation("[{DeviceId}] Passing current statuses to the device", deviceStatusUpdate.DeviceId);
    // There is no try/catch, so a failed lookup or status update propagates to the subscription.
    await devicesRepository.GetAttachedDevice(deviceStatusUpdate.DeviceId).UpdateStatusesForDisablingSettingsAsync(deviceStatusUpdate.Statuses);
  }

  private void PublishDeviceUpdated(Device.IAttachedDevice device)
  {
    subscription.Publish(new DeviceUpdated { Properties = device.Properties });
  }

  private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested incomingEvent)
  {
    // The returned task is not awaited, and no reply is published here. Primary-device changes
    // reach the bus through HandleCallControl as PrimaryDeviceUpdated.
    deviceLibrary.SendCallControlRequestGetPrimaryDeviceAsync(gracefulShutdownToken);
  }

  private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest)
  {
    try
    {
      // The returned task is not awaited, so this catch covers only the lookup and the synchronous
      // start of the call.
      devicesRepository.GetAttachedDevice(incomingRequest.DeviceId).SetAsPrimaryCallControlDeviceAsync(gracefulShutdownToken);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "[{DeviceId}] Failed set Primary device ", incomingRequest.DeviceId);
    }
  }

  public void HandleSendAERSSettings(AERSSettingsReceived settings)
  {
    // The event's DevicePath is sent as the library message's DeviceId. The returned task is not
    // awaited.
    deviceLibrary.SendAERSEventSettingAsync(new BusAERSEventSetting { DeviceId = settings.DevicePath, Settings = settings.Settings }, gracefulShutdownToken);
  }
}
