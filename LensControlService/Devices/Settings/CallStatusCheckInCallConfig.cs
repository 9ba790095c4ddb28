/*
 * For camera devices, the constructor starts a background loop that reads the setting every few
 * seconds. The loop raises a change event whenever a new value appears that is not "Unknown".
 * Dispose cancels the loop and waits for it to end. For other devices no loop starts, and the
 * token source and task stay null.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// The setting configuration for the inCall call status setting when the device is a camera.
/// </summary>
internal class CallStatusCheckInCallConfig : SettingConfigBase
{
    private bool disposed;
    private readonly CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Seconds between polls, passed to Task.Delay before each read.
    /// </summary>
    private readonly int inCallStatusSettingReadTimeoutInSeconds = 3; // how long to wait before reading inCall setting
    private readonly ILogger<CallStatusCheckInCallConfig> logger;
    private readonly IDeviceOperations deviceOperations;
    private readonly IAttachedDevice device;

    /// <summary>
    /// Starts null, so the first real value the loop reads always raises an event.
    /// </summary>
    private string? lastKnownValue;
    private readonly Task backgroundTask;

    public CallStatusCheckInCallConfig(ILoggerFactory loggerFactory, string settingName, IDeviceOperations deviceOperations, IAttachedDevice device)
        : base(settingName)
    {
        logger = loggerFactory.CreateLogger<CallStatusCheckInCallConfig>();
        this.deviceOperations = deviceOperations;
        this.device = device;

        // The null-conditional calls in Dispose depend on this branch, because other device types
        // leave both fields unset.
        if (device.DeviceType == DeviceType.Camera)
        {
            cancellationTokenSource = new CancellationTokenSource();
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting background task for Camera device. Check for {SettingName}.", SettingName);
            }
            backgroundTask = Task.Run(() => CheckDeviceInCallStatusSettingAsync(cancellationTokenSource.Token));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Cancelling must come before Wait. The loop only ends through cancellation, so
                // waiting first would block forever.
                cancellationTokenSource?.Cancel();
                backgroundTask?.Wait();
                cancellationTokenSource?.Dispose();
            }

            disposed = true;
        }
        base.Dispose(disposing);
    }

    private async Task CheckDeviceInCallStatusSettingAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // Because the delay comes first, the first read happens about three seconds after
                // construction. Cancellation here throws OperationCanceledException, which is
                // caught below.
                await Task.Delay(TimeSpan.FromSeconds(inCallStatusSettingReadTimeoutInSeconds), cancellationToken);
                await ProcessInCallStatusAsync(device.PrimaryConnectionBusDeviceId, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Background task for {SettingName} was cancelled.", SettingName);
            }
        }
    }

    private async Task ProcessInCallStatusAsync(string deviceId, CancellationToken cancellationToken)
    {
        try
        {
            Setting deviceSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, cancellationToken);
            string? deviceSettingValue = deviceSetting.Value?.ToString();
            // For reads "False", "Unknown", "False", "True", events fire only for the first
            // "False" and for "True". "Unknown" leaves lastKnownValue untouched.
            if (deviceSettingValue is not null && deviceSettingValue is not "Unknown" && deviceSettingValue != lastKnownValue)
            {
                lastKnownValue = deviceSettingValue;
                InvokeSettingChanged(deviceSetting);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Exception thrown while reading {SettingName}.", SettingName);
                cancellationTokenSource?.Cancel();
            }
        }
    }
}
