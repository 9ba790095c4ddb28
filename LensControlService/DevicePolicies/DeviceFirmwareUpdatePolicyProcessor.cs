/*
 * Turns firmware update policy JSON into bus events. A table whose lookups ignore case maps Lens
 * device ids to device ids and is filled by the background service through AddOrUpdateDevice. The
 * application's own id is read once from the key-value store at construction. Process deserializes
 * a policy and picks the target Lens ids. ProcessSoftwareUpdate then resolves each id to a device
 * id and chooses what to publish: a cleared postpone setting, a schedule removal, automatic update
 * settings, or postpone settings followed by a firmware update request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Interfaces.Database;
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DevicePolicies;
internal class DeviceFirmwareUpdatePolicyProcessor
{
    private readonly ILogger<DeviceFirmwareUpdatePolicyProcessor> logger;
    private readonly ISubscription subscription;
    private readonly IKeyValueDatabase database;
    /// <summary>
    /// Keys are stored exactly as given, and lookups ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read once in the constructor; a value stored under DeviceId later is not picked up by this
    /// instance.
    /// </summary>
    private readonly string appDeviceId = string.Empty;

    public DeviceFirmwareUpdatePolicyProcessor(
        ILogger<DeviceFirmwareUpdatePolicyProcessor> logger,
        ISubscription subscription,
        IKeyValueDatabase database)
    {
        this.logger = logger;
        this.subscription = subscription;
        this.database = database;
        this.appDeviceId = database.Read("DeviceId");
    }

    public void AddOrUpdateDevice(string lensDeviceId, string id)
    {
        // Overwrites any entry whose key matches ignoring case, e.g. adding abc after ABC replaces
        // the device id stored for ABC.
        lensDeviceIdToDeviceIdMapping[lensDeviceId] = id;
    }

    public void Process(string policyData)
    {
        // Deserialization errors reach the caller, since only the software update handling below
        // is inside the try.
        var componentPolicies = JsonSerializer.Deserialize<C10Policy>(policyData, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);

        if (componentPolicies is null)
        {
            return;
        }

        // Policies without a software update section produce no events.
        if (componentPolicies.Input.Com.Valnenex.SoftwareUpdate != null)
        {
            try
            {
                // Targets come from the policy's own id list; only when it is empty does the
                // top-level DeviceToUpdateId, or failing that Input.Com.DeviceToUpdateId, supply a
                // single id.
                var lensDeviceIds = componentPolicies.GetDeviceIds();
                if (lensDeviceIds.Count == 0 && !string.IsNullOrEmpty(componentPolicies.DeviceToUpdateId))
                {
                    lensDeviceIds = new List<string> { componentPolicies.DeviceToUpdateId };
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Using deviceToUpdateId: " + componentPolicies.DeviceToUpdateId);
                    }
                }
                else if (lensDeviceIds.Count == 0 && !string.IsNullOrEmpty(componentPolicies.Input.Com.DeviceToUpdateId))
                {
                    lensDeviceIds = new List<string> { componentPolicies.Input.Com.DeviceToUpdateId };
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Using Input.Com.DeviceToUpdateId: " + componentPolicies.Input.Com.DeviceToUpdateId);
                    }
                }
                ProcessSoftwareUpdate(lensDeviceIds, componentPolicies.Input.Com.Valnenex.SoftwareUpdate);
            }
            catch (Exception ex)
            {
                // Errors during update processing are logged and not rethrown, so Process returns
                // normally.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "Error while processing DFU policy");
                }
            }
        }
    }

    private void ProcessSoftwareUpdate(List<string> lensDeviceIds, SoftwareUpdateSchema softwareUpdate)
    {
        if (logger.IsEnabled(LogLevel.Debug))
        {
            if (lensDeviceIds.Any())
            {
                // Joins the ids for the log, e.g. a, b, c gives "a, b, c"; a blank running string
                // is replaced by the next id instead of getting a leading separator.
                var deviceIdsString = lensDeviceIds.Aggregate((lensDeviceIdsString, lensDeviceId) => !string.IsNullOrWhiteSpace(lensDeviceIdsString) ? $"{lensDeviceIdsString}, {lensDeviceId}" : lensDeviceId);
                if (logger.IsEnabled(LogLevel.Debug)) { logger.LogDebug("Processing DFU policy for [" + deviceIdsString + "]"); }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Debug)) { logger.LogDebug("Policies has no devices"); }
                return;
            }
        }

        // A policy with no UseLatest, Version, ArchiveUrl or DisableSoftwareUpdate clears the
        // postpone setting of each mapped target; unmapped ids are skipped and the application id
        // gets no special handling here.
        if (IsPolicyEmpty(softwareUpdate.Policy) &&
            string.IsNullOrWhiteSpace(softwareUpdate.ArchiveUrl) &&
            string.IsNullOrWhiteSpace(softwareUpdate.Policy.DisableSoftwareUpdate))
        {
            foreach (var lensDeviceId in lensDeviceIds)
            {
                if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId, out string deviceId))
                {
                    this.HandleClearPostponeDfuPolicy(deviceId, lensDeviceId);
                }
            }
            return;
        }

        foreach (var lensDeviceId in lensDeviceIds)
        {
            // A Lens id that equals the application id in lower case resolves to appDeviceId,
            // even when it is not mapped.
            if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId, out string deviceId) ||
                lensDeviceId == appDeviceId.ToLower())
            {
                // The application id replaces any mapped device id for the same Lens id; the match
                // is case-sensitive, so appDeviceId ABC matches only the Lens id abc.
                if (lensDeviceId == appDeviceId.ToLower())
                {
                    deviceId = appDeviceId;
                }

                // Flag strings are compared exactly, so True or TRUE do not count; disabling
                // applies only when the resolved id equals appDeviceId and then skips all other
                // handling for that id.
                if (softwareUpdate.Policy.DisableSoftwareUpdate == "true" && deviceId == appDeviceId)
                {
                    HandleDFUDisabledLensRoom(softwareUpdate.Policy);
                }
                else
                {
                    // Automatic update windows are published in addition to, not instead of, the
                    // removal or postpone handling below.
                    if (softwareUpdate.Policy.SoftwareUpgradeAuto is not null && deviceId == appDeviceId)
                    {
                        this.HandleAutomaticUpdateSettingsPolicy(softwareUpdate.Policy);
                    }

                    // UseLatest exactly false with a blank Version publishes a schedule removal
                    // for the device instead of postpone and firmware requests.
                    if (softwareUpdate.Policy.UseLatest == "false" && string.IsNullOrWhiteSpace(softwareUpdate.Policy.Version))
                    {
                        this.HandleDisableDfuPublishRequest(softwareUpdate, deviceId);
                    }
                    else
                    {
                        // For each device the postpone settings are published before the firmware
                        // request.
                        this.HandlePostponeDfuPolicy(softwareUpdate, deviceId, lensDeviceId);
                        this.HandlePublishFirmwareRequestChange(softwareUpdate, deviceId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends a postpone count of -1; UseLatest stays null because the only caller here passes none.
    /// </summary>
    private void HandleClearPostponeDfuPolicy(string deviceId, string lensDeviceId, bool? useLatest = null)
    {
        subscription.Publish(new PoliciesUpdatePostponeChanged()
        {
            DeviceId = deviceId,
            AllowUpdatePostponeTimes = -1,
            UseLatest = useLatest,
            LensDeviceId = lensDeviceId,
            ApplicationDeviceId = appDeviceId,
        });
    }

    private void HandlePostponeDfuPolicy(SoftwareUpdateSchema softwareUpdate, string deviceId, string lensDeviceId)
    {
        var releaseNotesUrl = "";

        // When rules property is set, extract release notes
        var version = softwareUpdate?.Policy?.SteppedUpgrade?.SteppedVersionsList?.LastOrDefault();
        // Falls back to Policy.Version when the stepped list is missing, empty or ends in a blank
        // entry; the firmware request uses Policy.Version directly instead.
        if (string.IsNullOrWhiteSpace(version))
        {
            version = softwareUpdate?.Policy?.Version;
        }
        // Rules JSON supplies only the release notes link; invalid JSON throws up to Process,
        // which logs it and stops handling the policy for any remaining devices.
        if (!string.IsNullOrWhiteSpace(softwareUpdate.Rules))
        {
            releaseNotesUrl = JsonSerializer.Deserialize<FirmwareComponentsVersions>(softwareUpdate.Rules, DefaultJsonOptions.Deserialize)?.ReleaseNotesUrl;
        }

        // AllowFirmwarePostponeTimes takes precedence; if the chosen field does not parse as an
        // int nothing is published, e.g. firmware value abc with update value 3 publishes no
        // postpone event.
        if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy.AllowFirmwarePostponeTimes))
        {
            if (int.TryParse(softwareUpdate.Policy.AllowFirmwarePostponeTimes, out int firmnwareAllowUpdatePostponeTimes))
            {
                subscription.Publish(new PoliciesUpdatePostponeChanged()
                {
                    DeviceId = deviceId,
                    AllowUpdatePostponeTimes = firmnwareAllowUpdatePostponeTimes,
                    UseLatest = softwareUpdate.Policy.UseLatest == "true",
                    Version = version,
                    ArchiveUrl = softwareUpdate.ArchiveUrl,
                    LensDeviceId = lensDeviceId,
                    ApplicationDeviceId = appDeviceId,
                    ReleaseNotesUrl = releaseNotesUrl,
                });
            }
        }
        else if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy.AllowUpdatePostponeTimes))
        {
            if (int.TryParse(softwareUpdate.Policy.AllowUpdatePostponeTimes, out int allowUpdatePostponeTimes))
            {
                subscription.Publish(new PoliciesUpdatePostponeChanged()
                {
                    DeviceId = deviceId,
                    AllowUpdatePostponeTimes = allowUpdatePostponeTimes,
                    UseLatest = softwareUpdate.Policy.UseLatest == "true",
                    Version = version,
                    ArchiveUrl = softwareUpdate.ArchiveUrl,
                    LensDeviceId = lensDeviceId,
                    ApplicationDeviceId = appDeviceId,
                    ReleaseNotesUrl = releaseNotesUrl,
                });
            }
        }
        else
        {
            // With no postpone count the event carries -1, and UseLatest is true only for the
            // exact string true.
            subscription.Publish(new PoliciesUpdatePostponeChanged()
            {
                DeviceId = deviceId,
                AllowUpdatePostponeTimes = -1,
                UseLatest = !string.IsNullOrWhiteSpace(softwareUpdate.Policy.UseLatest) && softwareUpdate.Policy.UseLatest == "true",
                Version = version,
                ArchiveUrl = softwareUpdate.ArchiveUrl,
                LensDeviceId = lensDeviceId,
                ApplicationDeviceId = appDeviceId,
                ReleaseNotesUrl = releaseNotesUrl,
            });
        }
    }

    private void HandlePublishFirmwareRequestChange(SoftwareUpdateSchema softwareUpdate, string deviceId)
    {
        // Sends Policy.Version as given rather than the stepped fallback used for postponing,
        // together with the stepped list and the explicit-target flag.
        this.subscription.Publish(new FirmwareUpdateRequestChanged
        {
            DeviceId = deviceId,
            ArchiveUrl = softwareUpdate?.ArchiveUrl,
            Version = softwareUpdate?.Policy?.Version,
            SteppedVersionsList = softwareUpdate?.Policy?.SteppedUpgrade?.SteppedVersionsList,
            IsExplicitTarget = softwareUpdate?.Policy?.SteppedUpgrade?.IsExplicitTarget,
        });
    }

    private bool IsPolicyEmpty(SoftwareUpdateSchema.PolicySchema policy)
    {
        // Empty means both UseLatest and Version are null, empty or whitespace; ArchiveUrl and
        // DisableSoftwareUpdate are checked by the caller.
        return string.IsNullOrWhiteSpace(policy.UseLatest) && string.IsNullOrWhiteSpace(policy.Version);
    }

    private void HandleDisableDfuPublishRequest(SoftwareUpdateSchema softwareUpdate, string deviceId)
    {
        // Marks the device as disabled so the receiver can drop every firmware schedule for it.
        this.subscription.Publish(new RemoveAllDfuScheduleRequested()
        {
            DeviceId = deviceId,
            DfuDisabledForDevice = true,
        });
    }

    private void HandleDFUDisabledLensRoom(SoftwareUpdateSchema.PolicySchema policy)
    {
        // Fixed values published whatever the policy holds: StartTime 01:00:00, EndTime 03:00:00
        // and CheckInterval 00:05:00, from TimeSpan's default formatting.
        TimeSpan checkTimeDefault = new TimeSpan(1, 0, 0);
        TimeSpan startTimeDefault = new TimeSpan(3, 0, 0);
        TimeSpan checkIntervalDefault = new TimeSpan(0, 5, 0);

        this.subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested()
        {
            StartTime = checkTimeDefault.ToString(),
            EndTime = startTimeDefault.ToString(),
            CheckInterval = checkIntervalDefault.ToString(),
            DisableMTRUpdate = true
        });
    }

    private void HandleAutomaticUpdateSettingsPolicy(SoftwareUpdateSchema.PolicySchema policy)
    {
        // Passes the time frame strings through unchanged and leaves DisableMTRUpdate unset; a
        // SoftwareUpgradeAuto without TimeFrame throws, and Process logs the error.
        this.subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested()
        {
            StartTime = policy.SoftwareUpgradeAuto.TimeFrame.StartTime,
            EndTime = policy.SoftwareUpgradeAuto.TimeFrame.EndTime,
            CheckInterval = policy.SoftwareUpgradeAuto.TimeFrame.CheckInterval,
        });
    }
}
