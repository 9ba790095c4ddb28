/*
 * Turns a changed compound setting into an AcousticIncidentOccurred event on the subscription.
 * OnSettingChanged first checks that the setting is named "AAL Acoustic Incident Report" and has a
 * non-empty compound value. It then reads six integer fields out of that value by key name and
 * takes a device path from the device properties. It publishes only when all six fields parse and
 * a path was found, and three of the fields are divided by 256 into floats on the way out. Every
 * return hands back the incoming setting, including after an exception.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using LensControlService.Devices.Device;
using static LensControlService.Devices.Device.IAttachedDevice;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Processes the AAL Acoustic Incident Report (most recent acoustic incident) and publishes it as an event
/// </summary>
internal class AALAcousticIncidentReportSettingConfig : SettingConfigBase
{
    private readonly ILogger<AALAcousticIncidentReportSettingConfig> logger;
    /// <summary>
    /// Bus subscription the incident event is published on; it is supplied by the caller rather
    /// than created here.
    /// </summary>
    private readonly ISubscription subscription;

    // -- Key Names

    /// <summary>
    /// Audio level, in dB SPL (FxFFFFFF00), at which the limiter engaged in the previous incident
    /// </summary>
    private readonly string gainThresholdName = "gain threshold";

    /// <summary>
    /// How long, in milliseconds (FxFFFFFF), that the previous incident lasted
    /// </summary>
    private readonly string gainDurationThresholdName = "duration threshold";

    /// <summary>
    /// Which limiters in the limiter chain were active during the previous incident
    /// </summary>
    private readonly string activeLimitersName = "activeLimiters";

    /// <summary>
    /// Incident duration in milliseconds (FxFFFFFF)
    /// </summary>
    private readonly string incidentDurationName = "incident duration";

    /// <summary>
    /// Audio level before limiting, in FxFFFFFF00
    /// </summary>
    private readonly string audioLevelBeforeLimitingName = "audio level before limiting";

    /// <summary>
    /// Audio level after limiting, in FxFFFFFF00
    /// </summary>
    private readonly string audioLevelAfterLimitingName = "audio level after limiting";

    public AALAcousticIncidentReportSettingConfig(ILoggerFactory loggerFactory, string settingName, ISubscription subscription)
        : base(settingName)
    {
        this.logger = loggerFactory.CreateLogger<AALAcousticIncidentReportSettingConfig>();
        this.subscription = subscription;
    }

    /// <summary>
    /// Reports a new incident as a side effect and returns the same Setting object it was given,
    /// whether or not anything was published.
    /// </summary>
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(
                    "[{device.LensDeviceId:l}] Acoustic Incident Report.",
                    device.LensDeviceId);
            }

            // Without compound entries there is nothing to parse, so the setting passes through
            // with no event.
            if (changedSetting.ValueCompound == null || changedSetting.ValueCompound.Count == 0)
            {
                return changedSetting;
            }

            // Only a setting whose name matches "AAL Acoustic Incident Report" exactly, by
            // case-sensitive Equals, is processed; a blank or different name passes through
            // untouched.
            if (ShouldSkipProcessing(changedSetting))
            {
                return changedSetting;
            }

            // These start at zero and are filled by the parser through ref. If parsing stops
            // early, the fields after the failing key stay zero and show up as zero in the debug
            // log below.
            int gainThresholdValue = 0;
            int durationThresholdValue = 0;
            int activeLimitersValue = 0;
            int incidentDurationValue = 0;
            int audioLevelBeforeValue = 0;
            int audioLevelAfterValue = 0;

            var setCorrectValues = ParseAcousticIncidentReportSetting(
                changedSetting.ValueCompound,
                ref gainThresholdValue,
                ref durationThresholdValue,
                ref activeLimitersValue,
                ref incidentDurationValue,
                ref audioLevelBeforeValue,
                ref audioLevelAfterValue
            );

            string devicePath = GetDevicePath(device);

            // A partial parse, or a device with neither bus id, suppresses the event, but the
            // debug log that follows still runs.
            if (setCorrectValues && !string.IsNullOrEmpty(devicePath))
            {
                PublishAcousticIncidentReport(
                    devicePath,
                    gainThresholdValue,
                    durationThresholdValue,
                    activeLimitersValue,
                    incidentDurationValue,
                    audioLevelBeforeValue,
                    audioLevelAfterValue
                );
            }
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug(
                    @"[{device.LensDeviceId:l}] Acoustic Incident Report: gain threshold: {gainThresholdValue}, duration threshold: {durationThresholdValue}, active limiters: {activeLimitersValue}, incident duration: {incidentDurationValue}, audio level before limiting: {audioLevelBeforeValue}, audio level after limiting: {audioLevelAfterValue}",
                    device.LensDeviceId,
                    gainThresholdValue,
                    durationThresholdValue,
                    activeLimitersValue,
                    incidentDurationValue,
                    audioLevelBeforeValue,
                    audioLevelAfterValue);
            }
        }
        catch (Exception e)
        {
            // Any exception in the try block is logged and swallowed, including one thrown by
            // publishing, and the caller still gets the original setting.
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, "[{device.LensDeviceId:l}] Failed during \"Acoustic Incident Report\" processing.", device.LensDeviceId);
            }
            return changedSetting;
        }

        return changedSetting;
    }

    private bool ShouldSkipProcessing(Setting changedSetting)
    {
        return string.IsNullOrWhiteSpace(changedSetting.Name)
            || !changedSetting.Name.Equals("AAL Acoustic Incident Report")
            || changedSetting.ValueCompound == null
            || changedSetting.ValueCompound.Count == 0;
    }

    /// <summary>
    /// Reads the six fields in a fixed order and returns false at the first key that is missing or
    /// not an integer, without reading the rest. For example, if "activeLimiters" is absent, the
    /// two thresholds are filled, the active limiter value is set to 0 by TryParse, and the last
    /// three keep whatever the caller passed in.
    /// </summary>
    private bool ParseAcousticIncidentReportSetting(
        List<BusListSettingsValueCompound> valueCompound,
        ref int gainThresholdValue,
        ref int durationThresholdValue,
        ref int activeLimitersValue,
        ref int incidentDurationValue,
        ref int audioLevelBeforeValue,
        ref int audioLevelAfterValue)
    {
        if (!GetValueCompoundIntValue(valueCompound, gainThresholdName, ref gainThresholdValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, gainDurationThresholdName, ref durationThresholdValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, activeLimitersName, ref activeLimitersValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, incidentDurationName, ref incidentDurationValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, audioLevelBeforeLimitingName, ref audioLevelBeforeValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, audioLevelAfterLimitingName, ref audioLevelAfterValue))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Takes the first compound entry whose Name equals keyName exactly, so with duplicate keys
    /// only the first counts, and parses the string form of its Value. A missing entry or a null
    /// Value yields a null string, which int.TryParse rejects, setting outValue to 0 and returning
    /// false. "-3" parses, while "12.5" does not.
    /// </summary>
    private bool GetValueCompoundIntValue(
        List<BusListSettingsValueCompound> valueCompound,
        string keyName,
        ref int outValue)
    {
        try
        {
            return int.TryParse(
                valueCompound.FirstOrDefault(value => value.Name == keyName)?.Value?.ToString(),
                out outValue);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers the primary connection bus id and falls back to the USB one. It returns an empty
    /// string when Properties is null or both ids are null or empty, and the caller treats that as
    /// having no path.
    /// </summary>
    private string GetDevicePath(IAttachedDevice device)
    {
        string devicePath = string.Empty;

        if (!string.IsNullOrEmpty(device.Properties?.PrimaryConnectionBusDeviceId))
        {
            devicePath = device.Properties.PrimaryConnectionBusDeviceId;
        }
        else if (!string.IsNullOrEmpty(device.Properties?.UsbConnectionBusDeviceId))
        {
            devicePath = device.Properties.UsbConnectionBusDeviceId;
        }

        return devicePath;
    }

    private void PublishAcousticIncidentReport(
        string devicePath,
        int gainThresholdValue,
        int durationThresholdValue,
        int activeLimitersValue,
        int incidentDurationValue,
        int audioLevelBeforeValue,
        int audioLevelAfterValue)
    {
        // GainThreshold and both SPL estimates are the raw integers divided by 256 as floats, so
        // 23552 becomes 92.0 and 23680 becomes 92.5. The duration values and the active limiter
        // value pass through unchanged. EventTime is the current UTC time formatted by
        // DateTime.ToString under the current culture.
        subscription.Publish(
            new AcousticIncidentOccurred
            {
                DevicePath = devicePath,
                DurationThreshold = durationThresholdValue,
                ActiveLimiters = activeLimitersValue,
                Duration = incidentDurationValue,
                GainThreshold = gainThresholdValue / 256.0f,
                PreLimiterSplEstimate = audioLevelBeforeValue / 256.0f,
                PostLimiterSplEstimate = audioLevelAfterValue / 256.0f,
                EventTime = DateTime.UtcNow.ToString()
            }
        );
    }
}
