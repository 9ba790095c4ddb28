using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.DfuExecution
{
	/// <summary>
	/// Schedules DFU and forwards them to <see cref="DfuRequestHandler"/>. Listens to <see cref="DeviceState"/> changes of devices so can trigger DFUs accordingly.
	/// </summary>
	class DfuScheduler : IDisposable
	{
		private readonly IServiceProvider serviceProvider;
		private readonly ISubscription subscription;
		private readonly ILogger<DfuScheduler> logger;
		private readonly ConstantsOptions? constantsOptions;
		public bool BlockDfu { get; set; }

		private CancellationTokenSource cancelAllDfus = new();
		private readonly ConcurrentDictionary<Guid, DfuData> dfuRequestIdToDfuData = new();
		private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new(StringComparer.OrdinalIgnoreCase);
		public ConcurrentDictionary<string, FirmwareUpdateRequestedData> DeviceIdToFirmwareUpdateDataPairs { get; private set; } = new();
		public ConcurrentDictionary<string, SteppedDfuExecutionState> DeviceIdToDfuExecuting { get; private set; } = new();

		public DfuScheduler(IServiceProvider serviceProvider, ISubscription subscription, ConstantsOptions constantsOptions)
		{
			this.serviceProvider = serviceProvider;
			this.subscription = subscription;
			this.constantsOptions = constantsOptions;

			logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DfuScheduler>();

			subscription.RegisterBlocking<FirmwareUpdateRequestChanged>(HandleFirmwareUpdateRequestChanged);
			subscription.RegisterBlocking<DeviceUpdatedFromProductCatalog>(CheckForSteppedUpgrades);
			subscription.RegisterBlocking<SteppedUpgradesTerminated>(HandleSteppedUpgradesTerminated);
		}

		public IReadOnlyList<DeviceData> GetAllDevices()
		{
			return deviceIdToDeviceData.Values.ToList();
		}

		private void HandleFirmwareUpdateRequestUpdated(FirmwareUpdateRequestChanged firmwareInfo)
		{
			// Each field is written on the shared instance, so holders of it see the new values; a
			// reader between these writes may see a mix of old and new fields.
			DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].Version = firmwareInfo.Version;
			DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].ArchiveUrl = firmwareInfo.ArchiveUrl;
			DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].SteppedVersionsList = firmwareInfo.SteppedVersionsList;
			DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].IsExplicitVersion = firmwareInfo.IsExplicitTarget;
		}

		private void HandleFirmwareUpdateRequestChanged(FirmwareUpdateRequestChanged firmwareInfo)
		{
			// Handle updating existing data with new values
			if (DeviceIdToFirmwareUpdateDataPairs.ContainsKey(firmwareInfo.DeviceId))
			{
				HandleFirmwareUpdateRequestUpdated(firmwareInfo);
				return;
			}

			FirmwareUpdateRequestedData currentVersionData = new()
			{
				Version = firmwareInfo.Version,
				ArchiveUrl = firmwareInfo.ArchiveUrl,
				SteppedVersionsList = firmwareInfo.SteppedVersionsList,
				IsExplicitVersion = firmwareInfo.IsExplicitTarget
			};
			DeviceIdToFirmwareUpdateDataPairs.TryAdd(firmwareInfo.DeviceId, currentVersionData);
		}

		public void ScheduleDfu(ScheduleDfuRequested dfuRequest)
		{
			DeviceData? device = GetDevice(dfuRequest.DeviceId);

			DfuStatusChanged statusChanged = new()
			{
				DfuRequestId = dfuRequest.Id,
				DeviceId = dfuRequest.DeviceId,
				SteppedVersionsList = dfuRequest.SteppedVersionsList,
			};

			if (device == null)
			{
				if (logger.IsEnabled(LogLevel.Warning))
				{
					logger.LogWarning("[{DeviceId}] Device could not be found.", dfuRequest.DeviceId);
				}

				PublishDfuStatusChanged(statusChanged with
				{
					ScheduleStatus = DfuStatus.Failed,
					FailedToStartStatus = DfuFailedToStartEvents.DeviceInUseOrNotFound,
					DfuFileDownloadStatus = DownloadStatus.NotStarted,
					SteppedVersionsList = dfuRequest.SteppedVersionsList,
				});
				return;
			}

			// Only keep the first one scheduled for each device
			DfuData? scheduleForDevice = dfuRequestIdToDfuData.Values.FirstOrDefault(dfu => dfu.Request.DeviceId == dfuRequest.DeviceId);
			if (scheduleForDevice != null)
			{
				// A silent request never creates a second entry: it only retargets the existing
				// one when it carries a version that is missing or different there, and publishes
				// no status.
				if (dfuRequest.SilentUpdate)
				{
					if (logger.IsEnabled(LogLevel.Information))
					{
						logger.LogInformation("Update request for device {DeviceId} will use existing scheduled DFU", dfuRequest.DeviceId);
					}

					if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion))
					{
						// Determine whether we are overwriting our target version from stepped DFUs
						if (string.IsNullOrEmpty(scheduleForDevice.Request.FirmwareVersion) || (dfuRequest.FirmwareVersion != scheduleForDevice.Request.FirmwareVersion))
						{
							if (logger.IsEnabled(LogLevel.Information))
							{
								logger.LogInformation("Updating scheduled DFU for {DeviceId} with firmware version {FirmwareVersion}", dfuRequest.DeviceId, dfuRequest.FirmwareVersion);
							}

							// Request is a record, so the with-expression builds a new request and
							// the DfuData keeps pointing at it; other holders of the old request
							// do not see the change.
							scheduleForDevice.Request = scheduleForDevice.Request with { FirmwareVersion = dfuRequest.FirmwareVersion };
						}
					}

					return;
				}

				// We allow having two Dfu requests, only if one is silent update
				if (logger.IsEnabled(LogLevel.Debug))
				{
					logger.LogDebug("DFU for Device with id {DeviceId} is already scheduled", dfuRequest.DeviceId);
				}

				PublishDfuStatusChanged(statusChanged with
				{
					ScheduleStatus = DfuStatus.Failed,
					FailedToStartStatus = DfuFailedToStartEvents.AlreadyScheduled,
					LensProductId = device.LensProductId,
					LensDeviceId = device.LensDeviceId,
					SteppedVersionsList = dfuRequest.SteppedVersionsList
				});
				return;
			}

			DfuData dfuData = new()
			{
				Request = dfuRequest,
				DeviceData = device,
				StatusChange = statusChanged,
			};
			dfuRequestIdToDfuData[dfuRequest.Id] = dfuData;

			// Devices not yet in Dfu or UskDfu mode are only queued; execution starts later from
			// AddDevice when the device is seen entering DFU mode.
			if ((device.State != DeviceState.Dfu) && (device.State != DeviceState.UskDfu))
			{
				dfuData.StatusChange = statusChanged with
				{
					ScheduleStatus = DfuStatus.Scheduled,
					LensProductId = device.LensProductId,
					LensDeviceId = device.LensDeviceId,
					SteppedVersionsList = dfuRequest.SteppedVersionsList,
				};
				PublishDfuStatusChanged(dfuData.StatusChange);
				return;
			}

			ExecuteDfu(device.DeviceId);
		}

		public void PreparingForDfuFailedStatusUpdate(string deviceId)
		{
			DfuData? dfuData = dfuRequestIdToDfuData.Values.FirstOrDefault(dfu => dfu.Request.DeviceId == deviceId);
			if (dfuData == null)
			{
				if (logger.IsEnabled(LogLevel.Error))
				{
					logger.LogError("[{deviceId}] Device not found. Can not change state to Failed.", deviceId);
				}
				return;
			}

			dfuData.StatusChange = dfuData.StatusChange with
			{
				ScheduleStatus = DfuStatus.Failed,
				FailedToStartStatus = DfuFailedToStartEvents.PreparationError,
			};
			PublishDfuStatusChanged(dfuData.StatusChange);

			dfuRequestIdToDfuData.TryRemove(dfuData.Request.Id, out _);
		}

		public void AddDevice(DeviceData deviceData)
		{
			DeviceData previousDeviceData = null!;
			deviceIdToDeviceData.TryGetValue(deviceData.DeviceId, out previousDeviceData);
			DeviceState? previousState = previousDeviceData?.State;
			// The previous state is read before the entry is overwritten, because the transition
			// check needs both the old and the new state.
			deviceIdToDeviceData[deviceData.DeviceId] = deviceData;

			// StateChanged events for USK devices also come on serial ports, so there will be two or three.
			// Allow multiple attempts to run the schedule DFU
			if (DeviceEnteredDfuMode(previousState, deviceData.State)
				&& dfuRequestIdToDfuData.Values.Any(dfu => dfu.Request.DeviceId == deviceData.DeviceId))
			{
				// ExecuteDfu uses First, which throws when no DFU is scheduled for this device;
				// it is only called when a scheduled request exists.
				ExecuteDfu(deviceData.DeviceId);
			}

			// If there is no schedule request for the device that is in DFU mode and its dfu protocol is sahara, 
			// it is probably stuck in DFU mode.
			// Firmware update will fix the device if the update request comes for this device.
			if (deviceData.State == DeviceState.Dfu
				&& deviceData.DfuProtocol == DeviceDfuProtocol.SaharaBasedProtocol
				&& !dfuRequestIdToDfuData.Values.Any(dfu => dfu.Request.DeviceId == deviceData.DeviceId))
			{
				subscription?.Publish(new DeviceStuckInDfu() { DeviceId = deviceData.DeviceId });
			}
		}

		public void RemoveDevice(string deviceId)
		{
			deviceIdToDeviceData.Remove(deviceId, out _);
		}

		public DeviceData? GetDevice(string deviceId)
		{
			if (deviceIdToDeviceData.TryGetValue(deviceId, out DeviceData? device))
			{
				return device;
			}
			return null;
		}

		public void CancelAll()
		{
			// Cancel any currently running DFUs; later DFUs link to a fresh source
			CancellationTokenSource previous = Interlocked.Exchange(ref cancelAllDfus, new CancellationTokenSource());
			previous.Cancel();
		}

		public void Cancel(Guid dfuRequestId)
		{
			if (dfuRequestIdToDfuData.TryGetValue(dfuRequestId, out DfuData? data))
			{
				data.Cancellation.Cancel();
			}
		}

		private void ExecuteDfu(string deviceId)
		{
			bool skipStep = false;
			// Callers only reach here after a DfuData for this device was stored, either just
			// before in ScheduleDfu or from an earlier schedule.
			DfuData dfuData = dfuRequestIdToDfuData.Values.First(dfu => dfu.Request.DeviceId == deviceId);
			DeviceData device = dfuData.DeviceData;
			DfuExecutionType dfuType = dfuData.Request.DfuType;

			if (!string.IsNullOrWhiteSpace(dfuData.Request.LanguageId))
			{
				if (logger.IsEnabled(LogLevel.Information))
				{
					logger.LogInformation("Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}, skipping stepped upgrades", device.DeviceId, dfuData.Request.FirmwareVersion, dfuData.LanguageId);
				}
				// A language change skips stepped upgrades and the fallback to the stored archive
				// URL, and is recorded as a language update in the stepped state.
				skipStep = true;
			}

			dfuData.StatusChange = dfuData.StatusChange with
			{
				ScheduleStatus = DfuStatus.Executing,
				LensProductId = device.LensProductId,
				LensDeviceId = device.LensDeviceId,
			};

			// Use URL stored in the FirmwareUpdateRequestedData if the DFU url is empty
			if (string.IsNullOrEmpty(dfuData.Request.FirmwareUrl) && !skipStep)
			{
				if (DeviceIdToFirmwareUpdateDataPairs.TryGetValue(device.DeviceId, out var data))
				{
					dfuData.Request.FirmwareUrl = data.ArchiveUrl;
				}
			}

			// Executing is published before the background task starts, so listeners see it before
			// any progress reported by the handler.
			PublishDfuStatusChanged(dfuData.StatusChange);

			// Create new task since we don't want to wait for completion
			_ = Task.Run(async () =>
				  {
					  // The linked source cancels on either the per-request token or CancelAll;
					  // CancelAll replaces cancelAllDfus, so DFUs started later are not
					  // already cancelled.
					  CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(dfuData.Cancellation.Token, cancelAllDfus.Token);
					  DfuRequestHandler dfuRequestHandler = new(serviceProvider, subscription, dfuData, linkedCancellation, constantsOptions);

					  // Update Stepped Upgrades objects prior to upgrade
					  UpdateSteppedUpgradeObjects(deviceId, dfuData.StatusChange, dfuType, skipStep);

					  var terminatedStatus = await dfuRequestHandler.ExecuteDfuRequest();

					  // Update stepped upgrades termination status.
					  HandleDfuTerminated(terminatedStatus, deviceId);

					  // The request stays in the dictionary for the whole run, which keeps new
					  // non-silent requests for the device rejected until it ends.
					  dfuRequestIdToDfuData.TryRemove(dfuData.Request.Id, out _);
				  });
		}

		#region State Change Handling
		private bool DeviceEnteredDfuMode(DeviceState? previousState, DeviceState currentState)
		{
			return ((previousState == DeviceState.Normal) || (previousState == DeviceState.Updater))
				   && (currentState == DeviceState.Dfu);
		}
		#endregion

		private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
		{
			subscription?.Publish(currentStatus);
		}

		// Here we're checking, if the device version is same as before, that a DFU has terminated for the device, 
		// and that we are currently doing stepped updates
		private void CheckForSteppedUpgrades(DeviceUpdatedFromProductCatalog deviceUpdated)
		{
			string deviceId = deviceUpdated.DeviceId;

			// Both a stepped state and a stored update request are needed; without either nothing
			// is published.
			bool hasSteppedDfusForDevice = DeviceIdToDfuExecuting.TryGetValue(deviceId, out SteppedDfuExecutionState? steppedUpgradeState);
			bool hasStoredFirmwareUpdateRequest = DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var targetData);

			if (!hasSteppedDfusForDevice || steppedUpgradeState == null || targetData == null)
			{
				return;
			}

			// SUCCESS CASE
			// -- only publish DfuStepSucceeded if we did not skip an update because there is a new device version, yet the DFU is already marked terminated with a success state from the first update
			//    and the device also reconnected, this triggers the above condition as the FUR not explicit. Adding in the condition where the termination for the last update is not marked yet also helps this.
			// -- The user triggered a language update, and so, the language update is terminated (IsLanguageUpdate is true, but there is still a stepped DFU enter there)
			if (!steppedUpgradeState.IsLanguageUpdate && steppedUpgradeState.DFUStatus.ScheduleStatus == DfuStatus.Complete && steppedUpgradeState.DfuType != DfuExecutionType.DfuToTargetVersion)
			{
				subscription.Publish(new DfuStepSucceeded()
				{
					DeviceId = deviceId,
					Pid = deviceUpdated.Pid,
					CurrentVersion = deviceUpdated.FirmwareVersion,
					TargetVersion = steppedUpgradeState?.SteppedVersionsList.LastOrDefault() ?? "",
					IsExplicitVersion = targetData.IsExplicitVersion == "true",
					DeviceData = deviceUpdated.DeviceData,
				});
			}
		}

		// The moment the stepped upgrades are complete and conclude, we update the last updated DFU to normal, so we can check for it later within UpdateSteppedUpgradeObjects next time.
		public void HandleDfuTerminated(DfuStatus terminationStatus, string deviceId)
		{
			if (DeviceIdToDfuExecuting.TryGetValue(deviceId, out SteppedDfuExecutionState? state))
			{
				if (state != null)
				{
					// The state record is replaced with a copy holding only the new schedule
					// status; the rest of the last DfuStatusChanged is kept.
					state = state with { DFUStatus = state.DFUStatus with { ScheduleStatus = terminationStatus } };
					DeviceIdToDfuExecuting[deviceId] = state;
				}
			}
		}

		// When the stepped upgrades have completed and we get the flag, we can remove the objects
		public void HandleSteppedUpgradesTerminated(SteppedUpgradesTerminated device)
		{
			DeviceIdToDfuExecuting.TryRemove(device.DeviceId, out _);
		}

		// Make sure the objects exist prior to the stepped upgrade update
		public void UpdateSteppedUpgradeObjects(string deviceId, DfuStatusChanged dfuStatus, DfuExecutionType dfuType, bool isLanguageUpdate)
		{
			// First, let's only assign these if there are corresponding updates to perform, for this case: those with a firmware version and url change
			if (DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var targetData))
			{
				// Second, We need to update the dictionary using DeviceId as the key, because TryUpdate() doesn't work on structs or reference class objects, we want to have tighter control.
				DeviceIdToDfuExecuting.TryAdd(deviceId, new SteppedDfuExecutionState()
				{
					DeviceId = deviceId,
					DfuType = dfuType,
					IsLanguageUpdate = isLanguageUpdate,
					SteppedVersionsList = targetData.SteppedVersionsList,
				});

				// If the stepped upgrade for the device has already began, update its current DFU status and its final DFU type/steps.
				if (DeviceIdToDfuExecuting.TryGetValue(deviceId, out SteppedDfuExecutionState? state))
				{
					if (state != null)
					{
						// This write is not atomic with the read above; a concurrent write for the
						// same device between them would be overwritten.
						DeviceIdToDfuExecuting[deviceId] = state with
						{
							DFUStatus = dfuStatus,
						};
					}
				}
			}
		}
		#region Dispose stuff
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool disposed = false;
		private void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				// Dispose cancels every running DFU through the linked tokens before releasing the
				// source and the subscription; the disposed flag makes repeated calls do nothing.
				cancelAllDfus?.Cancel();
				cancelAllDfus?.Dispose();
				subscription?.Dispose();
			}

			disposed = true;
		}
		#endregion
	}
}
