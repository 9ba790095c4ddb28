/*
 * Runs one firmware update request for one device. It picks an executor package, falling back to a
 * recovery executor, and resolves a firmware file, either from the request or by looking it up and
 * downloading it. It then hands both to the executor and reports the result. Every state change
 * goes through UpdateAndPublishStatus, which replaces the shared status record and publishes it,
 * so each later update builds on the last one. Downloader and executor events are attached to
 * handler methods only for the length of each call and detached in finally blocks.
 */
using Microsoft.Extensions.DependencyInjection;

using LensControlService.Events;
using LensControlService.Utilities;
using LensServiceApi = LensControlService.LensServiceApi;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using LensControlService.DfuExecution.Executor;
using LensControlService.Utilities.Web;
using LensControlService.Interfaces.Configuration;
using Messages = LensControlService.LensServiceApi.Messages;

namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Per-request state: canceled is set once and never cleared, and dfuFile and firmwareInfo keep
    /// values from earlier steps, so each instance handles a single run of one request.
    /// </summary>
    internal class DfuRequestHandler
    {
        private readonly ISubscription subscription;
        private readonly ILogger logger;
        private readonly IFileSystem fileSystem;
        private readonly ILocalDfuRepository localDfuRepository;
        private readonly IExecutor dfuExecutor;
        private readonly IWebFileDownloader webFileDownloader;
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;

        private readonly CancellationTokenSource cancellation;
        private readonly ScheduleDfuRequested dfuRequest;
        private readonly DeviceData deviceData;
        private readonly ConstantsOptions constantsOptions;

        /// <summary>
        /// Replaced by GetFirmwareInfo and read when deciding whether and what to download;
        /// ReportStarted reads its Version.
        /// </summary>
        private SteppedFirmwareInfo firmwareInfo = new SteppedFirmwareInfo();
        /// <summary>
        /// Path of the firmware to flash; if it is still empty after SetDfuFirmwareFile, no update
        /// runs.
        /// </summary>
        private string dfuFile = string.Empty;
        /// <summary>
        /// Last published status; each update copies it with a few changed properties, so values
        /// set earlier, such as ArchiveFile, carry forward.
        /// </summary>
        private DfuStatusChanged status;
        /// <summary>
        /// Set only by the downloader's Canceled event and checked once DownloadAsync returns.
        /// </summary>
        private bool canceled;

        public DfuRequestHandler(
            IServiceProvider serviceProvider,
            ISubscription subscription,
            DfuData dfuData,
            CancellationTokenSource cancellation,
            ConstantsOptions constantsOptions)
        {
            this.subscription = subscription;
            this.cancellation = cancellation;
            this.constantsOptions = constantsOptions;
            this.logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<ILogger<DfuRequestHandler>>();
            this.fileSystem = serviceProvider.GetRequiredService<IFileSystem>();
            this.localDfuRepository = serviceProvider.GetRequiredService<ILocalDfuRepository>();
            this.dfuExecutor = serviceProvider.GetRequiredService<IExecutor>();
            this.webFileDownloader = serviceProvider.GetRequiredService<IWebFileDownloader>();
            this.firmwareVersionGetter = serviceProvider.GetRequiredService<IFirmwareVersionGetter>();
            this.dfuSupportedDevicesHelper = serviceProvider.GetRequiredService<IDfuSupportedDevicesHelper>();
            // The starting status comes from the caller; the first publish in ExecuteDfuRequest
            // builds on it.
            this.status = dfuData.StatusChange;
            this.dfuRequest = dfuData.Request;
            this.deviceData = dfuData.DeviceData;
        }

        /// <summary>
        /// Returns the final schedule status. The order matters: firmware lookup uses
        /// LensProductId, which recovery mode rewrites first, and the executor needs both the
        /// executor path and the resolved file.
        /// </summary>
        public async Task<LensServiceApi.Messages.DfuStatus> ExecuteDfuRequest()
        {
            logger.LogInformation($"Start processing DFU request {this.dfuRequest.Id} for {this.dfuRequest.DeviceId}");
            UpdateAndPublishStatus(this.status with
            {
                ScheduleStatus = LensServiceApi.Messages.DfuStatus.Scheduled_started
            });

            // A null path means there is no normal executor for this device, so the stuck-device
            // query is tried next and the run is marked as recovery.
            string executorPath = this.GetExecutorPath(deviceData);

            bool RecoveryMode = false;
            if (executorPath == null)
            {
                executorPath = this.GetStuckDfuExecutorPath(deviceData);
                RecoveryMode = true;
                logger.LogInformation("Dfu with recovery mode for device with pid: " + deviceData.Pid);
            }
            // Neither query gave an executor, so the request fails before any download.
            if (executorPath == null)
            {
                UpdateAndPublishStatus(this.status with
                {
                    ScheduleStatus = LensServiceApi.Messages.DfuStatus.Failed,
                    FailedToStartStatus = LensServiceApi.Messages.DfuFailedToStartEvents.Unknown,
                    DfuFileDownloadStatus = LensServiceApi.Messages.DownloadStatus.Canceled
                });

                return LensServiceApi.Messages.DfuStatus.Failed;
            }

            if (RecoveryMode == true)
            {
                // In recovery, the product id used for the firmware lookup is one less than the
                // reported Pid; for example, Pid 1234 gives 1233. A null or non-numeric Pid makes
                // Int32.Parse throw out of this method.
                deviceData.LensProductId = (Int32.Parse(deviceData.Pid) - 1).ToString();

            }

            try
            {
                // Exceptions from the lookup end up here, for example when no firmware matches the
                // requested id. Failures that SetDfuFirmwareFile reports itself return normally
                // and are caught by the empty dfuFile check below.
                await this.SetDfuFirmwareFile();
            }
            catch (Exception ex)
            {
                logger.LogError($"DFU request {this.dfuRequest.Id} for {this.dfuRequest.DeviceId} failed to get firmware: {ex}");
                UpdateAndPublishStatus(this.status with
                {
                    ScheduleStatus = LensServiceApi.Messages.DfuStatus.Failed,
                    DfuFileDownloadStatus = LensServiceApi.Messages.DownloadStatus.NotStarted
                });
                return LensServiceApi.Messages.DfuStatus.Failed;
            }
            // dfuFile stays empty when the URL was missing, the firmware was already current, or
            // the download failed or was canceled. Each of those cases already published its own
            // status, which is returned as it stands.
            if (string.IsNullOrWhiteSpace(this.dfuFile))
            {
                logger.LogDebug($"Dfu file is empty, not doing DFU. Status finished with: {this.status.ScheduleStatus} for device: {this.status.DeviceId}");
                return this.status.ScheduleStatus;
            }
            try
            {
                // Attached only for the run and detached in finally; the handlers also drop events
                // that carry another request id.
                this.dfuExecutor.ProgressChanged += this.OnExecutorProgressChanged;
                this.dfuExecutor.ReplugDeviceState += this.OnExecutorReplugDeviceState;
                // A result of 0 means success; any other value counts as failure and is stored as
                // ExecutorReturn.
                int dfuSuccess = await this.dfuExecutor.ProcessAsync(new DfuData
                {
                    Request = this.dfuRequest,
                    FirmwarePath = this.dfuFile,
                    ExecutorPath = executorPath,
                    DeviceData = this.deviceData,
                    RecoveryMode = RecoveryMode,
                    LanguageId = this.dfuRequest.LanguageId
                });

                // Delete the old backup base DFU file if it's stored on the device (and not on a network drive),
                // only if the new DFU was successful though
                // When doing the full factory flashing sequence, the base firmware is downloaded to the device
                // and subsequent DFU calls that require the base FW will simply use the existing
                // local copy. We shouldn't delete it after the first DFU is run since the second DFU will still require it.
                // On OTT, the files downloaded to the cache folder are full firmware files
                // and can be deleted after the DFU is done.
                try
                {
                    // Deletes only after a successful run, and only when the path contains
                    // DfuProgramDataPath, the folder downloads go to, so a supplied FirmwareFile
                    // stored elsewhere is kept. Contains is a substring test, not a path-prefix
                    // test.
                    if (dfuSuccess == 0 ? dfuFile.Contains(constantsOptions.DfuProgramDataPath) : false)
                    {
                        this.fileSystem.DeleteFile(dfuFile);
                        logger.LogInformation($"Successfully deleted firmware file: {this.dfuFile}");
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"Failed to delete firmware file: {this.dfuFile}. Exception: {ex}");
                    }
                    // If the delete throws, Succeeded is returned directly, without publishing the
                    // final status below.
                    return LensServiceApi.Messages.DfuStatus.Succeeded;
                }

                // A result of 0 gives Succeeded with no in-process failure; a result of 3, for
                // example, gives Failed with DfuFailedInProcessStatus Unknown and ExecutorReturn
                // 3.
                LensServiceApi.Messages.DfuStatus targetDfuStated = dfuSuccess == 0
                    ? LensServiceApi.Messages.DfuStatus.Succeeded
                    : LensServiceApi.Messages.DfuStatus.Failed;
                this.UpdateAndPublishStatus(this.status with
                {
                    ScheduleStatus = targetDfuStated,
                    DfuFailedInProcessStatus = dfuSuccess != 0
                        ? Messages.DfuFailedInProcessEvents.Unknown
                        : null,
                    ExecutorReturn = dfuSuccess,
                    FirmwareVersion = deviceData.FirmwareVersion
                });
                logger.LogInformation($"DFU request {this.dfuRequest.Id} for {this.dfuRequest.DeviceId} is completed.");

                return targetDfuStated;
            }
            catch (Exception ex)
            {
                logger.LogError($"DFU request {this.dfuRequest.Id} for {this.dfuRequest.DeviceId} failed: {ex}");

                // Exceptions from the executor end here: Failed is returned, but no failed status
                // is published.
                return LensServiceApi.Messages.DfuStatus.Failed;
            }
            finally
            {
                this.dfuExecutor.ProgressChanged -= this.OnExecutorProgressChanged;
                this.dfuExecutor.ReplugDeviceState -= this.OnExecutorReplugDeviceState;
            }
        }

        /// <summary>
        /// Sets dfuFile either from the request or by looking up and downloading firmware,
        /// publishing a status for each outcome; dfuFile stays empty when no update should run.
        /// </summary>
        private async Task SetDfuFirmwareFile()
        {
            if (string.IsNullOrWhiteSpace(this.dfuRequest.FirmwareFile))
            {
                await this.GetFirmwareInfo();

                if (string.IsNullOrWhiteSpace(this.firmwareInfo?.Url))
                {
                    logger.LogDebug("Firmware URL for device with id {DeviceId} is not available", deviceData.DeviceId);
                    UpdateAndPublishStatus(this.status with
                    {
                        ScheduleStatus = Messages.DfuStatus.Failed,
                        DfuFileDownloadStatus = Messages.DownloadStatus.NotStarted
                    });
                    return;
                }

                // The same version with no LanguageId means there is nothing to flash; with a
                // LanguageId, the download and update go ahead even at the same version.
                if (this.firmwareInfo.Version == deviceData.FirmwareVersion && string.IsNullOrWhiteSpace(dfuRequest.LanguageId))
                {
                    logger.LogDebug("Firmware version for device with id {DeviceId} is up to date, DFU is not needed.", deviceData.DeviceId);
                    UpdateAndPublishStatus(this.status with
                    {
                        ScheduleStatus = Messages.DfuStatus.Scheduled,
                        DfuFileDownloadStatus = Messages.DownloadStatus.Skipped
                    });
                    return;
                }

                // The bool result is not read; a set dfuFile is what ExecuteDfuRequest checks.
                await this.DownloadFirmware();
                return;
            }
            else
            {
                // If FirmwareFile has been supplied, use it
                dfuFile = dfuRequest.FirmwareFile;
                // A supplied file is used as given, with no lookup, version check or existence
                // check.
                this.UpdateAndPublishStatus(this.status with
                {
                    DfuFileDownloadStatus = Messages.DownloadStatus.Skipped,
                    ArchiveFile = dfuFile
                });
            }
        }

        /// <summary>
        /// Picks the firmware source in priority order: explicit URL, then firmware id, then target
        /// version, and otherwise a newer stepped version for the current firmware. Only the first
        /// non-blank request field among these is used.
        /// </summary>
        private async Task GetFirmwareInfo()
        {
            // Get DFU from path, id or version if supplied
            if (!string.IsNullOrWhiteSpace(this.dfuRequest.FirmwareUrl))
            {
                // Set URL from request and identifier from request or "" if empty

                // When installing OTT, the DFU should be set to use the DFU file as downloaded from the cloud,
                // this breaks some of our OTT flashing scenarios where the DFU files are copied to a network folder
                // and the FactoryInput.json thus contains the path to that file with a page replacement
                firmwareInfo = new SteppedFirmwareInfo
                {
                    Url = this.dfuRequest.FirmwareUrl,
                    Id = this.dfuRequest.FirmwareId ?? string.Empty
                };
                // Only Url and Id are filled here; no cloud query is made.
                return;
            }

            if (!string.IsNullOrWhiteSpace(this.dfuRequest.FirmwareId))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Querying cloud for firmware info based on id: " + this.dfuRequest.FirmwareId + " ");
                }
                // Item1 of the returned tuple is taken as the list of firmware available for the
                // product id.
                var firmwares = (await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId)).Item1;

                // First throws when no entry has the requested id; that exception reaches the
                // catch around SetDfuFirmwareFile, and the request fails.
                FirmwareInfo firmware = firmwares.First(i => i.Id == this.dfuRequest.FirmwareId);

                SteppedFirmwareInfo firmwareInfo = new SteppedFirmwareInfo
                {
                    Url = firmware.Url,
                    Id = firmware.Id ?? string.Empty
                };
                this.firmwareInfo = firmwareInfo;
                return;
            }

            if (!string.IsNullOrWhiteSpace(this.dfuRequest.FirmwareVersion))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Querying cloud for firmware info based on version: " + this.dfuRequest.FirmwareVersion + " ");
                }

                // Looks up the requested version relative to the device's current version.
                this.firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(
                    deviceData.LensProductId,
                    deviceData.FirmwareVersion,
                    this.dfuRequest.FirmwareVersion,
                    true);
                return;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Trying to get firmware with this pid: " + deviceData.LensProductId);
            }

            // With no URL, id or version in the request, asks for a newer stepped version starting
            // from the device's current firmware; a blank Url in the result is treated as
            // unavailable by SetDfuFirmwareFile.
            this.firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                deviceData.LensProductId,
                deviceData.FirmwareVersion);
        }

        /// <summary>
        /// The Report methods handle downloader events; each merges its values into the current
        /// status and publishes it.
        /// </summary>
        private void ReportStarted(long fileSize)
        {
            this.UpdateAndPublishStatus(this.status with
            {
                DfuFileDownloadProgressTotal = fileSize,
                FirmwareVersion = firmwareInfo.Version
            });
        }

        private void ReportProgress(long downloadedBytes)
        {
            this.UpdateAndPublishStatus(this.status with
            {
                DfuFileDownloadProgressReceived = downloadedBytes
            });
        }

        /// <summary>
        /// Also sets canceled, which DownloadFirmware checks once DownloadAsync returns.
        /// </summary>
        private void ReportCanceled()
        {
            this.canceled = true;
            this.UpdateAndPublishStatus(this.status with
            {
                DfuFileDownloadStatus = Messages.DownloadStatus.Canceled,
                ScheduleStatus = Messages.DfuStatus.Canceled,
                DfuFileDownloadProgressReceived = null,
            });
        }

        /// <summary>
        /// Records the path the downloader reports as ArchiveFile; dfuFile itself is set from the
        /// path DownloadFirmware computes.
        /// </summary>
        private void ReportSucceeded(string path)
        {
            this.UpdateAndPublishStatus(this.status with
            {
                DfuFileDownloadStatus = Messages.DownloadStatus.Finished,
                ArchiveFile = path,
                DfuFileDownloadProgressTotal = null
            });
        }

        /// <summary>
        /// Marks both the schedule and the download as failed; DownloadFirmware checks
        /// DfuFileDownloadStatus after the await and returns false.
        /// </summary>
        private void ReportFailed(string d)
        {
            this.UpdateAndPublishStatus(this.status with
            {
                ScheduleStatus = Messages.DfuStatus.Failed,
                DfuFileDownloadStatus = Messages.DownloadStatus.Failed,
                FailedToStartStatus = Messages.DfuFailedToStartEvents.FirmwareDownloadFail
            });
        }

        /// <summary>
        /// Downloads into DfuProgramDataPath under the file name taken from the URL; returns true
        /// and sets dfuFile only on success.
        /// </summary>
        private async Task<bool> DownloadFirmware()
        {
            // A URL ending in fw/lens_2_1.zip gives the file name lens_2_1.zip, stored directly
            // under DfuProgramDataPath.
            var dfuFileName = Path.GetFileName(firmwareInfo.Url);
            var downloadedDfuFile = Path.Combine(constantsOptions.DfuProgramDataPath, dfuFileName);
            // An existing local copy is reused, except when the file is named dfu.zip, which is
            // always downloaded again.
            if (this.fileSystem.FileExists(downloadedDfuFile) && dfuFileName != "dfu.zip")
            {
                this.UpdateAndPublishStatus(this.status with
                {
                    DfuFileDownloadStatus = Messages.DownloadStatus.Skipped
                });
                dfuFile = downloadedDfuFile;
                return true;
            }

            try
            {
                UpdateAndPublishStatus(this.status with
                {
                    DfuFileDownloadStatus = Messages.DownloadStatus.Started
                });

                // Attached right before the download and detached in finally, even when it throws,
                // so later downloads do not call into this instance.
                this.webFileDownloader.Started += this.ReportStarted;
                this.webFileDownloader.ProgressChanged += this.ReportProgress;
                this.webFileDownloader.Canceled += this.ReportCanceled;
                this.webFileDownloader.Succeeded += this.ReportSucceeded;
                this.webFileDownloader.Failed += this.ReportFailed;

                await this.webFileDownloader.DownloadAsync(firmwareInfo.Url, constantsOptions.DfuProgramDataPath, this.cancellation.Token);
                // A failure or cancel reported through events leaves dfuFile empty, and the status
                // those handlers published stays final.
                if (this.canceled || this.status.DfuFileDownloadStatus == Messages.DownloadStatus.Failed)
                {
                    return false;
                }
                dfuFile = downloadedDfuFile;

            }
            catch (Exception dfuDownloadError)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to download firmware file: {dfuDownloadError}");
                }

                // An exception produces the same failed status as the Failed event.
                this.UpdateAndPublishStatus(this.status with
                {
                    ScheduleStatus = LensServiceApi.Messages.DfuStatus.Failed,
                    DfuFileDownloadStatus = LensServiceApi.Messages.DownloadStatus.Failed,
                    FailedToStartStatus = LensServiceApi.Messages.DfuFailedToStartEvents.FirmwareDownloadFail,
                });
                return false;
            }
            finally
            {
                this.webFileDownloader.Started -= this.ReportStarted;
                this.webFileDownloader.ProgressChanged -= this.ReportProgress;
                this.webFileDownloader.Canceled -= this.ReportCanceled;
                this.webFileDownloader.Succeeded -= this.ReportSucceeded;
                this.webFileDownloader.Failed -= this.ReportFailed;
            }

            // Reached only when not canceled, since the canceled case returned above, so this
            // publishes Finished.
            this.UpdateAndPublishStatus(this.status with
            {
                DfuFileDownloadStatus = this.canceled
                    ? Messages.DownloadStatus.Canceled
                    : Messages.DownloadStatus.Finished
            });
            return !this.canceled;
        }

        /// <summary>
        /// Executor path for the device's normal update; null when no executor identifier or
        /// bundled executor is found.
        /// </summary>
        private string GetExecutorPath(DeviceData deviceData)
        {
            var dfuExecutorIdentifier = this.dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForDevice(deviceData);
            return this.GetBundledExecutorPath(dfuExecutorIdentifier);
        }

        /// <summary>
        /// Same as GetExecutorPath, but queries the executor for a device stuck in a previous
        /// update.
        /// </summary>
        private string GetStuckDfuExecutorPath(DeviceData deviceData)
        {
            var dfuExecutorIdentifier = this.dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForStuckDfuDevice(deviceData);
            return this.GetBundledExecutorPath(dfuExecutorIdentifier);
        }

        /// <summary>
        /// Turns an executor identifier into a local path; a null id, a blank path or an exception
        /// all become null, which ExecuteDfuRequest reads as no executor.
        /// </summary>
        private string GetBundledExecutorPath(ExecutorData executorId)
        {
            if (executorId is null)
            {
                return null;
            }

            try
            {
                var res = this.localDfuRepository.CheckGetBundledExecutor(executorId);
                if (string.IsNullOrWhiteSpace(res))
                {
                    return null;
                }
                return res;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Failed to get executor package path!");
                }
                return null;
            }
        }

        /// <summary>
        /// Progress is published only for this request and device serial number, and it is not
        /// stored in status, so later status updates do not carry the progress text.
        /// </summary>
        private void OnExecutorProgressChanged(Guid dfuRequestId, string deviceSerialNumber, string progress)
        {
            if (dfuRequestId != this.dfuRequest.Id || deviceSerialNumber != deviceData.SerialNumber)
            {
                return;
            }

            this.subscription.Publish(this.status with
            {
                Progress = progress
            });
        }

        /// <summary>
        /// Forwards a replug request for this request id as its own event, using ids from the
        /// current status rather than from the request.
        /// </summary>
        private void OnExecutorReplugDeviceState(Guid dfuRequestId)
        {
            if (dfuRequestId != this.dfuRequest.Id)
            {
                return;
            }

            this.subscription.Publish(new DeviceRequestedToBeReplugged
            {
                RequestId = this.status.DfuRequestId,
                DeviceId = this.status.DeviceId
            });
        }

        /// <summary>
        /// The single place that both stores and publishes; status is stored first so that later
        /// with-copies start from it.
        /// </summary>
        private void UpdateAndPublishStatus(DfuStatusChanged newStatus)
        {
            this.status = newStatus;
            this.subscription.Publish(this.status);
        }
    }
}
