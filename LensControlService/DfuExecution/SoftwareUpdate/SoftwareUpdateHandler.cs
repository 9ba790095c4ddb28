/*
 * Runs one software update at a time: it resolves a component version to firmware info, downloads
 * the installer, installs it, and publishes each status change on the event bus. A lock-guarded
 * flag admits one running update; a caller that finds it busy waits with growing delays, then runs
 * its own update once the flag is free. The status record is shared mutable state: every step
 * copies it with `with`, stores the copy and publishes it. Failures are counted per
 * "component:version" key, and once a key reaches the limit, later requests for it are refused
 * with MaxFailedAttemptsReached.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Utilities;
using LensControlService.Utilities.Wrappers.Process;
using LensControlService.Utilities.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.SoftwareUpdate;

/// <summary>
/// Handles software update operations for various system components
/// </summary>
public class SoftwareUpdateHandler : ISoftwareUpdateHandler
{
    /// <summary>
    /// Current status of the running update; PrepareForDownload replaces it with a fresh record
    /// holding only the component, and every later change is a `with` copy of it.
    /// </summary>
    private SoftwareUpdateExecutionStatusChanged status = new();
    /// <summary>
    /// Bus subscription used only to publish status records; the name gets a suffix from
    /// Identifier.New(8).
    /// </summary>
    private readonly ISubscription subscription;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IStaticProcess staticProcess;
    private readonly ILogger logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly string dfuProgramDataPath;
    private readonly ILensDesktopInstaller lensDesktopInstaller;

    private readonly object updateLock = new();
    private bool updateInProgress;
    private CancellationTokenSource? cancellationSource;

    // Track failed update attempts to prevent excessive automatic installation retries
    private readonly ConcurrentDictionary<string, int> failedUpdateAttempts = new();
    /// <summary>
    /// Limits: a key stops being run at 3 recorded failures, a waiting caller makes at most 10 lock
    /// checks, and its first wait is 30 seconds, doubling each time.
    /// </summary>
    private readonly int maxFailedAttempts = 3;
    private readonly int maxRetries = 10;
    private readonly int baseDelaySeconds = 30;

    /// <summary>
    /// Initializes a new instance of the SoftwareUpdateHandler class.
    /// </summary>
    /// <param name="logger">Logger for recording handler activities and errors.</param>
    /// <param name="constantsOptions">Configuration options containing application constants.</param>
    /// <param name="eventBus">Event bus for publishing and subscribing to update-related events.</param>
    /// <param name="firmwareVersionGetter">Service for retrieving firmware version information.</param>
    /// <param name="staticProcess">Process management utility for handling application processes.</param>
    /// <param name="lensDesktopInstaller">Installer for Lens Desktop.</param>
    /// <param name="webFileDownloader">Web file downloader used to download the lens desktop installer from the URL</param>
    public SoftwareUpdateHandler(ILogger<SoftwareUpdateHandler> logger, IOptions<ConstantsOptions> constantsOptions, IBus eventBus, IFirmwareVersionGetter firmwareVersionGetter, IStaticProcess staticProcess, ILensDesktopInstaller lensDesktopInstaller, IWebFileDownloader webFileDownloader)
    {
        this.lensDesktopInstaller = lensDesktopInstaller;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.staticProcess = staticProcess;
        this.logger = logger;
        this.webFileDownloader = webFileDownloader;
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        // Subscribing here means status publishing works from the first update onward.
        subscription = eventBus.Subscribe("SoftwareUpdateHandler-" + Identifier.New(8));

        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("SoftwareUpdateHandler initialized with DFU path: {DfuPath}", dfuProgramDataPath);
    }

    /// <summary>
    /// Executes a software update process for the specified component and version
    /// </summary>
    /// <param name="component">Component to update</param>
    /// <param name="version">Version to install</param>
    /// <param name="timeoutInMinutesForDownload">Timeout duration in minutes for download</param>
    /// <param name="gracefulShutdownToken">The token to handle graceful service shutdown</param>
    public async Task<bool> ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken = default)
    {
        // The key ties failure counts to the exact request, so a blank version ("abc:") is counted
        // apart from an explicit one ("abc:1.0").
        string updateKey = GetUpdateKey(component, version);

        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Software update requested for component {Component} to version {Version}", component, version);

        // Check if this update has already failed too many times
        if (HasExceededMaxFailedAttempts(updateKey))
        {
            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Update for {Component} to version {Version} has been disabled after {MaxAttempts} failed attempts", component, version, maxFailedAttempts);

            PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.MaxFailedAttemptsReached);
            return false;
        }

        // Use a lock to prevent concurrent update attempts
        bool updateStarted = false;
        // The flag is only read and written under this lock, so exactly one caller can flip it
        // from false to true.
        lock (updateLock)
        {
            if (!updateInProgress)
            {
                updateInProgress = true;
                updateStarted = true;

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Acquired update lock for {Component} version {Version}", component, version);
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Software update for {Component} to version {Version} is queued - another update is already in progress", component, version);
            }
        }

        // A busy handler does not reject the request; this caller waits and then performs its own
        // update, even when the running update has the same key.
        if (!updateStarted)
        {
            // Wait for the previous update to finish, then retry
            return await WaitAndRetryUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken);
        }

        // The finally releases the flag even when the update throws; without it every later
        // request would wait out its retries and return false.
        try
        {
            return await ExecuteUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken, updateKey);
        }
        finally
        {
            ReleaseUpdateLock();
        }
    }

    /// <summary>
    /// Waits for the current update to complete and then attempts a new update
    /// </summary>
    private async Task<bool> WaitAndRetryUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken)
    {
        // Rebuilt from the arguments so this method can also be entered without the caller's key.
        string updateKey = GetUpdateKey(component, version);

        // Check failed attempts before waiting
        if (HasExceededMaxFailedAttempts(updateKey))
        {
            LogAndReportMaxAttemptsExceeded(component, version);
            return false;
        }

        // Try to acquire the update lock with exponential backoff
        if (!await TryAcquireUpdateLockWithRetryAsync(component, version, gracefulShutdownToken))
            return false;

        // Only reached after TryAcquireUpdateLockWithRetryAsync set the flag for this caller, so
        // the flag must be released here.
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Previous update completed, now executing update for {Component} to version {Version}", component, version);

            return await ExecuteUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken, updateKey);
        }
        finally
        {
            ReleaseUpdateLock();
        }
    }

    /// <summary>
    /// Waits first and checks the flag afterward, so even a flag freed at once costs 30 seconds.
    /// Delays are 30, 60, 120, 240, 480, then 900 for the remaining five tries, about 5430 seconds
    /// in total. Returns true with the flag set when it wins, and false on cancellation or after 10
    /// tries.
    /// </summary>
    private async Task<bool> TryAcquireUpdateLockWithRetryAsync(string component, string version, CancellationToken cancellationToken)
    {
        int retryCount = 0;

        while (!cancellationToken.IsCancellationRequested && retryCount < maxRetries)
        {
            try
            {
                // Calculate delay with cap at 15 minutes
                int delaySeconds = Math.Min((int)Math.Pow(2, retryCount) * baseDelaySeconds, 900);

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Waiting {Seconds} seconds before retry #{RetryCount} for update to {Component} version {Version}",
                        delaySeconds, retryCount + 1, component, version);

                // Task.Delay with a cancelled token throws TaskCanceledException, which ends the
                // wait early on shutdown.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                retryCount++;
            }
            catch (TaskCanceledException)
            {
                if (logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Waiting for update to complete was canceled for {Component} to version {Version}", component, version);
                return false;
            }

            // Check if we can acquire the lock
            lock (updateLock)
            {
                // Same test-and-set as in ExecuteSoftwareUpdateAsync; the flag is set here and
                // released by the caller's finally.
                if (!updateInProgress)
                {
                    updateInProgress = true;

                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.LogDebug("Acquired update lock on retry #{RetryCount} for {Component} version {Version}", retryCount, component, version);

                    return true;
                }
            }
        }

        // The warning is skipped on cancellation, which is already logged or is the loop ending on
        // a cancelled token.
        if (retryCount >= maxRetries && !cancellationToken.IsCancellationRequested &&
            logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Maximum retry attempts ({MaxRetries}) reached for {Component} to version {Version}",
                maxRetries, component, version);
        }

        return false;
    }

    /// <summary>
    /// Executes the actual software update logic
    /// </summary>
    private async Task<bool> ExecuteUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken, string updateKey)
    {
        // Initialize update state
        PrepareForDownload(component, version, timeoutInMinutesForDownload, gracefulShutdownToken);

        // Try to get the firmware information
        SteppedFirmwareInfo? firmwareInfoUrl = await GetFirmwareInfo(component, version);

        // A null here covers both "no such version" and an exception swallowed in GetFirmwareInfo;
        // each is reported as DownloadUrlNotFound and counted as a failure.
        if (firmwareInfoUrl == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError("Error getting download url for {Version} version of {Component} service.", version, component);

            PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.DownloadUrlNotFound);
            RecordFailedAttempt(updateKey);
            return false;
        }

        // We have the URL, try to download and install
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Successfully got download url: {FirmwareInfoUrl} for {Component} version {Version}",
                firmwareInfoUrl.Url, component, version);

        // Begin download and installation process
        bool success = await TryDownloadAndInstallAsync(firmwareInfoUrl, cancellationSource!.Token, updateKey);

        if (success)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("Update completed successfully for {Component} to version {Version}", component, version);

            // Only a full success clears the key's count; a failure leaves the count from the
            // failing step in place.
            ResetFailedAttempts(updateKey);
        }
        else if (logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Update failed for {Component} to version {Version}", component, version);
        }

        return success;
    }

    /// <summary>
    /// Clears the per-update token source together with the flag under the lock, so the next update
    /// starts from a null source.
    /// </summary>
    private void ReleaseUpdateLock()
    {
        lock (updateLock)
        {
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("Releasing update lock");

            cancellationSource = null;
            updateInProgress = false;
        }
    }

    /// <summary>
    /// Used by the waiting path; it has the same effect as the inline check in
    /// ExecuteSoftwareUpdateAsync.
    /// </summary>
    private void LogAndReportMaxAttemptsExceeded(string component, string version)
    {
        if (logger.IsEnabled(LogLevel.Warning))
            logger.LogWarning("Update for {Component} to version {Version} has been disabled after {MaxAttempts} failed attempts",
                component, version, maxFailedAttempts);

        PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.MaxFailedAttemptsReached);
    }

    /// <summary>
    /// Catch-all around download and install, so an unexpected exception becomes a counted failure
    /// and a false result instead of escaping to the caller.
    /// </summary>
    private async Task<bool> TryDownloadAndInstallAsync(SteppedFirmwareInfo firmwareInfo, CancellationToken cancellationToken, string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Beginning download and install for {FirmwareInfo}", firmwareInfo.Version);

        try
        {
            return await DownloadInstallerAsync(firmwareInfo.Url, cancellationToken, updateKey);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Exception occurred during download and install for update {UpdateKey}", updateKey);

            RecordFailedAttempt(updateKey);
            return false;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so callers handle lookup errors and missing versions on
    /// one path.
    /// </summary>
    private async Task<SteppedFirmwareInfo?> GetFirmwareInfo(string component, string version)
    {
        SteppedFirmwareInfo? firmwareInfo = null;

        try
        {
            // A null, empty or whitespace version means "latest": the newest version is asked for
            // with an empty current version. Any other value fetches that exact version.
            if (string.IsNullOrWhiteSpace(version))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Getting newest firmware version for component {Component}", component);

                firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(component, "");

                if (firmwareInfo != null && logger.IsEnabled(LogLevel.Information))
                    logger.LogInformation("Newest version for {Component} is {Version}", component, firmwareInfo.Version);
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Getting specific firmware version {Version} for component {Component}", version, component);

                firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(component, "", version, false);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Failed to retrieve firmware information for component {Component}, version {Version}",
                    component, string.IsNullOrWhiteSpace(version) ? "latest" : version);
        }

        return firmwareInfo;
    }

    /// <summary>
    /// Prepares the system state for download by initializing status and setting up cancellation
    /// </summary>
    /// <param name="component">Component being updated</param>
    /// <param name="version">Target version</param>
    /// <param name="timeoutInMinutesForDownload">Download timeout in minutes</param>
    /// <param name="gracefulShutdownToken">The token to handle graceful service shutdown</param>
    private void PrepareForDownload(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken = default)
    {
        // A new record instead of a `with` copy drops the progress, sizes and error reason left
        // over from an earlier update.
        status = new SoftwareUpdateExecutionStatusChanged
        {
            Component = component
        };

        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Getting download url for {Version} version of {Component} service", version, component);

        // Linking to the shutdown token lets either a shutdown or the timeout cancel the update;
        // for example, 15 minutes cancels 15 minutes after this line.
        cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        cancellationSource.CancelAfter(TimeSpan.FromMinutes(timeoutInMinutesForDownload));

        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Download timeout set to {TimeoutMinutes} minutes for {Component}", timeoutInMinutesForDownload, component);
    }

    /// <summary>
    /// Executes the update installer with appropriate parameters based on the running Lens Desktop process
    /// </summary>
    /// <param name="msi">Path to the MSI installer file</param>
    /// <param name="updateKey">Unique key identifying this update</param>
    private bool RunUpdateInstaller(string msi, string updateKey)
    {
        // Called from the download success handler with the downloaded file path.
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Starting software update installation from {MsiPath}", msi);

        UpdateAndPublishStatus(status with { Status = SoftwareUpdateStatus.Installing });

        // If several lens-desktop processes are running, only the first returned one decides the
        // session.
        IProcess? process = GetRunningLensDestopProcess();

        var sessionId = process?.SessionId;

        // With no running process, Lens is not restarted and the session id stays 0. With a
        // process in session 2, DontStartLens is false and StartLensForSessionId is 2.
        var options = new PostInstallConfig()
        {
            DontStartLens = sessionId is null,
            StartLensForSessionId = sessionId ?? 0,
        };

        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Install configuration: DontStartLens={DontStartLens}, SessionId={SessionId}",
                options.DontStartLens, options.DontStartLens ? "N/A" : (object)options.StartLensForSessionId);

        try
        {
            // Uses the same linked token, so a timeout or shutdown can also cancel the install.
            bool success = lensDesktopInstaller.Install(msi, options, cancellationSource!.Token);

            // A false result and an exception are both reported as InstallError and counted as
            // failures.
            if (!success)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError("Installation failed for {UpdateKey}", updateKey);

                RecordFailedAttempt(updateKey);
                PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.InstallError);
            }
            else if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Installation completed successfully for {UpdateKey}", updateKey);
            }

            return success;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Exception during installation for update {UpdateKey}", updateKey);

            RecordFailedAttempt(updateKey);
            PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.InstallError);

            return false;
        }
    }

    /// <summary>
    /// Looks processes up by the name "lens-desktop"; the count is logged, but only the first entry
    /// is returned, or null when none is running.
    /// </summary>
    private IProcess? GetRunningLensDestopProcess()
    {
        IProcess[] processes = staticProcess.GetMockableProcessesByName("lens-desktop");
        var process = processes.FirstOrDefault();

        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Found {Count} Lens Desktop processes running", processes.Length);

        return process;
    }

    /// <summary>
    /// Downloads the software installer from the specified URL
    /// </summary>
    /// <param name="url">URL to download from</param>
    /// <param name="cancellationToken">Token to cancel the download</param>
    /// <param name="updateKey">Unique key identifying this update</param>
    /// <returns>True if the download was successful and its installer succeeded, false otherwise</returns>
    private async Task<bool> DownloadInstallerAsync(string url, CancellationToken cancellationToken, string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Starting download from {Url} for update {UpdateKey}", url, updateKey);

        UpdateAndPublishStatus(status with { Status = SoftwareUpdateStatus.Downloading });

        // The lambdas are kept in locals so the same delegate instances can be unsubscribed in the
        // finally; removing new lambdas would match nothing.
        Action cancelHandler = () => DownloadCancelHandler(updateKey);
        Action<string> failHandler = errorMessage => DownloadFailHandler(errorMessage, updateKey);
        var installed = false;
        // The success handler runs the install and writes its result into the captured local.
        Action<string> successHandler = path => installed = DownloadSuccessHandler(path, updateKey);

        try
        {
            // Handlers are attached per call and removed in the finally, so a later download
            // cannot call back into this update's handlers and handlers do not pile up.
            webFileDownloader.Started += DownloadStartHandler;
            webFileDownloader.ProgressChanged += DownloadProgressHandler;
            webFileDownloader.Canceled += cancelHandler;
            webFileDownloader.Failed += failHandler;
            webFileDownloader.Succeeded += successHandler;

            // The installer is downloaded into the DFU program data path from the options.
            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
            return installed;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Failed to download software installer for {UpdateKey}", updateKey);

            PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.DownloadFailure);
            RecordFailedAttempt(updateKey);
            return false;
        }
        finally
        {
            webFileDownloader.Started -= DownloadStartHandler;
            webFileDownloader.ProgressChanged -= DownloadProgressHandler;
            webFileDownloader.Canceled -= cancelHandler;
            webFileDownloader.Failed -= failHandler;
            webFileDownloader.Succeeded -= successHandler;
        }
    }

    private void DownloadStartHandler(long totalSizeInBytes)
    {
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Download started, total size: {TotalSize} bytes", totalSizeInBytes);

        // Resets progress to 0 along with the new total, so a progress value from a stale run is
        // not shown against this size.
        UpdateAndPublishStatus(status with { DownloadTotalSize = totalSizeInBytes, DownloadProgress = 0 });
    }

    private void DownloadProgressHandler(long progressInBytes)
    {
        UpdateAndPublishStatus(status with { DownloadProgress = progressInBytes });

        // The `is > 0` pattern skips both a null and a zero total, which keeps the division below
        // from dividing by zero.
        if (status.DownloadTotalSize is > 0)
        {
            // Example: 512 of 2048 bytes gives (int)(0.25 * 100) = 25, which is a multiple of 25
            // and is logged. 0% and 100% are logged too, and each progress event inside the same
            // whole percent logs again.
            int progressPercentage = (int)((progressInBytes / (double)status.DownloadTotalSize.Value) * 100);

            // Log only at 25% intervals to reduce log volume
            if (progressPercentage % 25 == 0 && logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("Download progress: {ProgressPercentage}% ({ProgressBytes}/{TotalBytes} bytes)",
                    progressPercentage, progressInBytes, status.DownloadTotalSize.Value);
        }
    }

    /// <summary>
    /// The message covers both cases because the linked token cancels on shutdown as well as on
    /// timeout; both are reported as DownloadTimeout.
    /// </summary>
    private void DownloadCancelHandler(string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Warning))
            logger.LogWarning("Download canceled or timed out for {UpdateKey}", updateKey);

        PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.DownloadTimeout);
        RecordFailedAttempt(updateKey);
    }

    private void DownloadFailHandler(string errorMessage, string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Error))
            logger.LogError("Download failed for {UpdateKey}: {ErrorMessage}", updateKey, errorMessage);

        PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.DownloadFailure);
        RecordFailedAttempt(updateKey);
    }

    /// <summary>
    /// Installation happens inside this event handler, and any exception from it is turned into a
    /// counted InstallError with a false result.
    /// </summary>
    private bool DownloadSuccessHandler(string path, string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Download completed successfully to {Path} for {UpdateKey}", path, updateKey);

        try
        {
            return RunUpdateInstaller(path, updateKey);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError(ex, "Failed to install update: {UpdateKey}", updateKey);

            PublishErrorStatus(errorReason: SoftwareUpdateErrorReason.InstallError);
            RecordFailedAttempt(updateKey);
            return false;
        }
    }

    /// <summary>
    /// Publishes an error status event
    /// </summary>
    private void PublishErrorStatus(SoftwareUpdateErrorReason errorReason)
    {
        if (logger.IsEnabled(LogLevel.Error))
            logger.LogError("Update failed with reason: {ErrorReason}", errorReason);

        UpdateAndPublishStatus(status with
        {
            Status = SoftwareUpdateStatus.Failure,
            SoftwareUpdateErrorReason = errorReason
        });
    }

    /// <summary>
    /// Updates the status and publishes the event in one operation
    /// </summary>
    /// <param name="newStatus">The new status to publish</param>
    private void UpdateAndPublishStatus(SoftwareUpdateExecutionStatusChanged newStatus)
    {
        // The field must be set before publishing, because later `with` copies build on it and
        // would otherwise lose this change.
        status = newStatus;
        subscription.Publish(status);

        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("Published status update: {Status}", newStatus.Status);
    }

    /// <summary>
    /// Example: "abc" and "1.0" give "abc:1.0".
    /// </summary>
    private static string GetUpdateKey(string component, string version) => $"{component}:{version}";

    /// <summary>
    /// Records a failed update attempt for the specified component and version
    /// </summary>
    /// <param name="updateKey">Unique key identifying the update</param>
    private void RecordFailedAttempt(string updateKey)
    {
        // AddOrUpdate starts a missing key at 1 and increments an existing one atomically; the
        // count is read back afterward only for logging.
        failedUpdateAttempts.AddOrUpdate(
            updateKey,
            1,
            (_, currentCount) => currentCount + 1);

        var failedCount = failedUpdateAttempts[updateKey];
        // The third failure reaches the limit, which HasExceededMaxFailedAttempts then reports for
        // that key.
        if (failedCount >= maxFailedAttempts)
        {
            if (logger.IsEnabled(LogLevel.Error))
                logger.LogError("Update {UpdateKey} has failed {FailedCount} times and will be disabled",
                    updateKey, failedCount);
        }
        else
        {
            if (logger.IsEnabled(LogLevel.Warning))
                logger.LogWarning("Update {UpdateKey} has failed {FailedCount} times out of {MaxFailedAttempts} allowed attempts",
                    updateKey, failedCount, maxFailedAttempts);
        }
    }

    /// <summary>
    /// Resets the failed attempt tracking for the specified component and version
    /// </summary>
    /// <param name="updateKey">Unique key identifying the update</param>
    private void ResetFailedAttempts(string updateKey)
    {
        if (logger.IsEnabled(LogLevel.Information))
            logger.LogInformation("Resetting failure count for {UpdateKey} after successful update", updateKey);

        // Removing a key that is not present is a no-op, so this is safe to call after any
        // success.
        failedUpdateAttempts.TryRemove(updateKey, out _);
    }

    /// <summary>
    /// Determines if an update has failed the maximum allowed number of times
    /// </summary>
    /// <param name="updateKey">Unique key identifying the update</param>
    /// <returns>True if the update has failed too many times, false otherwise</returns>
    private bool HasExceededMaxFailedAttempts(string updateKey)
    {
        // A key that was never recorded counts as not exceeded; for example, a stored count of 2
        // gives false and 3 gives true.
        var found = failedUpdateAttempts.TryGetValue(updateKey, out int failCount);
        var result = found && failCount >= maxFailedAttempts;

        if (result && logger.IsEnabled(LogLevel.Warning))
            logger.LogWarning("Update {UpdateKey} has exceeded max failure count with {FailureCount} failures",
                updateKey, failCount);

        return result;
    }
}
