/*
 * Exposes the device language as a list setting whose choices come from a GraphQL lookup keyed by
 * the device PID and firmware version. OnSettingChanged watches the "Firmware Version" setting
 * and, when the version changes, starts a background query whose task is cached in a field.
 * GetAsync and UpdateSettingList await that cached task to fill the setting's possible values.
 * SetAsync checks a requested language against the same task before publishing a DFU request that
 * carries the language code. A failed or missing lookup publishes an ErrorOccurred event and
 * yields an empty list, which leaves the current value as the only choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Helpers;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

internal class LanguageSelectionSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ISubscription subscription;
    private readonly IGraphQlQuery graphQlQuery;

    /// <summary>
    /// Last firmware version seen in OnSettingChanged, used to detect a change and passed to the
    /// query and to error reports; it stays null until a version is reported.
    /// </summary>
    private string currentFirmwareVersion;
    /// <summary>
    /// Result of the latest lookup, null until the first firmware version is seen. Every reader
    /// awaits this same task, so a finished lookup is reused without a new query, and readers that
    /// arrive during a lookup wait for it.
    /// </summary>
    private Task<PossibleLanguagesTaskResult> cachedPossibleLanguagesTask;
    /// <summary>
    /// Cancels the running lookup when a new one starts, or after its 30 second limit.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Holds both directions in one table: a name maps to its code and the code maps back to the
    /// name, e.g. "German" → "1031" and "1031" → "German". SetAsync uses the name-to-code side and
    /// SetPossibleLanguages the code-to-name side, so a new language needs both entries.
    /// </summary>
    private static readonly Dictionary<string, string> languageDictionary = new()
    {
        { "Danish"    , "1030" },
        { "German"    , "1031" },
        { "English US", "1033" },
        { "French"    , "1036" },
        { "Italian"   , "1040" },
        { "Japanese"  , "1041" },
        { "Korean"    , "1042" },
        { "Norwegian" , "1044" },
        { "Russian"   , "1049" },
        { "Swedish"   , "1053" },
        { "Thai"      , "1054" },
        { "Indonesian", "1057" },
        { "Mandarin"  , "2052" },
        { "English UK", "2057" },
        { "Cantonese" , "3076" },
        { "Spanish"   , "1034" },

        { "1030", "Danish" },
        { "1031", "German" },
        { "1033", "English US" },
        { "1036", "French" },
        { "1040", "Italian" },
        { "1041", "Japanese" },
        { "1042", "Korean" },
        { "1044", "Norwegian" },
        { "1049", "Russian" },
        { "1053", "Swedish" },
        { "1054", "Thai" },
        { "1057", "Indonesian" },
        { "2052", "Mandarin" },
        { "2057", "English UK" },
        { "3076", "Cantonese" },
        { "1034", "Spanish" }
    };

    public override bool? UseAsync => true;

    public LanguageSelectionSettingConfig(string settingName,
        IDeviceOperations deviceOperations, ISubscription subscription, IGraphQlQuery graphQlQuery) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.subscription = subscription;
        this.graphQlQuery = graphQlQuery;
    }

    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // A null setting from the device is passed through as null instead of being given possible
        // values.
        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
        return setting != null ? SetPossibleLanguages(device, setting) : null;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var setting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (setting != null)
        {
            // Only an existing entry is rebuilt, and the updated copy is appended at the end, so
            // its position in the list changes.
            existingSettings.Remove(setting);
            var updatedSetting = SetPossibleLanguages(device, setting);
            existingSettings.Add(updatedSetting);
        }
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // Returns false without publishing anything for a null value, for a value not in
        // languageDictionary, or for a code absent from the supported list.
        if (data.SettingValue is null)
        {
            return false;
        }

        if (!languageDictionary.TryGetValue(data.SettingValue?.ToString() ?? string.Empty, out var languageCode))
        {
            return false;
        }
        
        // On any lookup failure this is an empty list, so every request is rejected until a lookup
        // has succeeded.
        var supportedLanguages = await ReadPossibleLanguagesFromCache(device);
        if (!supportedLanguages.Contains(languageCode))
        {
            return false;
        }

        var currentVersion = device.Properties.FirmwareVersion;
        // True only means the request was published; it does not wait for the language change
        // itself, which is driven by this event with the current firmware version and the chosen
        // code.
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = device.DeviceId,
            DfuType = DfuExecutionType.MdmConfig,
            FirmwareVersion = currentVersion,
            IsTimeToExecuteDfu = true,
            LanguageId = languageCode
        });
        
        return true;
    }

    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Blocks on the device read. The lookup restarts only when a non-null version differs from
        // the last one seen, so repeated change events with the same version reuse the cached
        // task.
        var firmwareVersionSetting = device.GetSettingAsync("Firmware Version", CancellationToken.None).Result;
        if (firmwareVersionSetting?.ValueString != null && currentFirmwareVersion != firmwareVersionSetting.ValueString)
        {
            currentFirmwareVersion = firmwareVersionSetting.ValueString;
            StartTaskForGettingListOfSupportedLanguages(device);
        }
        
        return changedSetting;
    }
    
    private Setting SetPossibleLanguages(IAttachedDevice device, Setting setting)
    {
        var ids = ReadPossibleLanguagesFromCache(device).Result;
        var possibleLanguages = new List<string>();
        // Each ID is mapped to its name, and codes missing from the table are dropped, e.g.
        // ["1031", "9999"] gives ["German"].
        if (ids is {Count: > 0})
        {
            foreach (string id in ids)
            {
                if (languageDictionary.TryGetValue(id, out string lang))
                {
                    possibleLanguages.Add(lang);        
                }
            }
        }
        else
        {
            // Without IDs, the only choice offered is the setting's own value or, if that is null,
            // the value read from the device; if both are null the list stays empty.
            var value = setting.Value?.ToString()
                        ?? deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None).Result?.Value?.ToString();
            if (value != null)
            {
                possibleLanguages.Add(value);
            }
        }

        // Meta is replaced by a new BusListSettingsMetadata that holds just the choices, and it is
        // made editable only when the device does not forbid language changes.
        var updatedSetting = setting with
        {
            Meta = new BusListSettingsMetadata
            {
                PossibleValues = possibleLanguages
            }
        };
        updatedSetting.Meta.Enabled = !device.IsLanguageChangeForbidden;
        return updatedSetting;
    }
    
    private void StartTaskForGettingListOfSupportedLanguages(IAttachedDevice device)
    {
        // Cancels and disposes the previous source so that an older lookup still running is asked
        // to stop.
        if (cancellationTokenSource is not null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }

        cancellationTokenSource = new CancellationTokenSource();
        // The token is also passed to Task.Run, so a source that is already cancelled leaves the
        // task canceled with no result.
        cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));
        cachedPossibleLanguagesTask = Task.Run(async () =>
        {
            var possibleLanguagesBuilder = new PossibleLanguagesTaskResultBuilder(device.Properties.Pid, currentFirmwareVersion);
            try
            {
                FirmwareResponse firmware = await graphQlQuery.GetMetadataRulesJsonDocumentForFirmwareVersionAsync(device.Properties.Pid, currentFirmwareVersion, cancellationTokenSource.Token);
                // Only the first software release edge is used, and no edge at all counts as the
                // firmware not being found.
                Edge metadataRulesJsonDocument = firmware?.HardwareProduct?.SoftwareReleases?.Edges?.FirstOrDefault();
                if (metadataRulesJsonDocument is null)
                {
                    return possibleLanguagesBuilder.GetResult(PossibleLanguagesTaskStatus.FirmwareNotFoundInGraphQL);
                }

                // Collects each component's language ID once and drops blank ones, e.g. "1031",
                // "1031", " ", "1033" gives ["1031", "1033"].
                var languageIds = metadataRulesJsonDocument?.Node.ProductBuild.Rules.Document.Components.Select(x => x.LanguageId).Distinct().Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (languageIds is null || languageIds.Count == 0)
                {
                    return possibleLanguagesBuilder.GetResult(PossibleLanguagesTaskStatus.FirmwareInfoDoesNotContainPossibleLanguageIds);
                }
                
                return possibleLanguagesBuilder.GetSuccessfulResult(languageIds);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the 30 second timeout, ends here as TaskCancelled, and
                // every other exception becomes ExceptionThrownDuringGraphQlRequest, so the task
                // completes with a status instead of faulting.
                return possibleLanguagesBuilder.GetResult(PossibleLanguagesTaskStatus.TaskCancelled);
            }
            catch
            {
                return possibleLanguagesBuilder.GetResult(PossibleLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest);
            }
        }, cancellationTokenSource.Token);
    }
    
    /// <summary>
    /// Returns the IDs of a successful lookup; otherwise it publishes an error naming the reason
    /// and returns an empty list.
    /// </summary>
    private async Task<List<string>> ReadPossibleLanguagesFromCache(IAttachedDevice device)
    {
        // A task canceled before it ran carries no result, so its cancellation is reported up
        // front.
        if (cachedPossibleLanguagesTask is not null && cachedPossibleLanguagesTask.IsCanceled)
        {
            SendError(PossibleLanguagesTaskStatus.TaskCancelled, device);
        }
        
        if (cachedPossibleLanguagesTask is not null)
        {
            try
            {
                PossibleLanguagesTaskResult result = await cachedPossibleLanguagesTask;
                if (result.Status is PossibleLanguagesTaskStatus.Success)
                {
                    return result.PossibleLanguageIds;
                }

                SendError(result);
            }
            catch (TaskCanceledException)
            {
                SendError(PossibleLanguagesTaskStatus.TaskCancelled, device);
            }
            catch (OperationCanceledException)
            {
                SendError(PossibleLanguagesTaskStatus.TaskCancelled, device);
            }
            catch
            {
                SendError(PossibleLanguagesTaskStatus.ExceptionThrownDuringReadOfTaskResult, device);
            }
        }
        else
        {
            // No lookup exists until OnSettingChanged has seen a firmware version.
            SendError(PossibleLanguagesTaskStatus.TaskNotStartedYet, device);
        }
        
        return new List<string>();
    }
    
    /// <summary>
    /// Builds a result for a status that has no lookup result of its own, using the device PID and
    /// the last firmware version seen.
    /// </summary>
    private void SendError(PossibleLanguagesTaskStatus status, IAttachedDevice device)
    {
        PossibleLanguagesTaskResultBuilder builder = new PossibleLanguagesTaskResultBuilder(
            device.Properties.Pid,
            currentFirmwareVersion);
        
        SendError(builder.GetResult(status));
    }

    private void SendError(PossibleLanguagesTaskResult taskResult)
    {
        // Each failure status maps to one ErrorOccurred event with its own error code and a
        // message giving the firmware version and PID used. Success publishes nothing, and an
        // unlisted status is reported as Unknown.
        switch (taskResult.Status)
        {
            case PossibleLanguagesTaskStatus.FirmwareNotFoundInGraphQL:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.OperationFailed,
                    Message = $"Not Found - Could not get data about current firmware supported languages from the server. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.FirmwareInfoDoesNotContainPossibleLanguageIds:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.OperationFailed,
                    Message = $"Empty - Firmware info does not contain possible language ids. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.ExceptionWhileWaitingForOperationResult,
                    Message = $"Exception - GraphQl request interrupted due to thrown exception. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.TaskCancelled:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.Timeout,
                    Message = $"Timeout - could not get firmware language data from the server. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.ExceptionThrownDuringReadOfTaskResult:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.Unknown,
                    Message = $"Encountered unexpected errors. Exception was thrown while reading possible languages task result. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.TaskNotStartedYet:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.Unknown,
                    Message = $"Task for getting language list not started yet. Probably firmware version was not yet reported by the device. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;

            case PossibleLanguagesTaskStatus.Success:
                break;

            default:
                subscription.Publish(new ErrorOccurred
                {
                    Source = ErrorSource.ValnenexLensControlService,
                    Code = ErrorCode.Unknown,
                    Message = $"Unhandled PossibleLanguagesTaskStatus. (fv: {taskResult.FirmwareVersionUsedInRequest} | pid: {taskResult.PidUsedInRequest})"
                });
                break;
        }
    }
    
    #region Disposable

    private bool disposed;

    /// <summary>
    /// Runs once, because the flag makes later calls return at once; the subscription passed to the
    /// constructor is disposed here as well.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            cancellationTokenSource?.Dispose();
            subscription?.Dispose();
        }

        disposed = true;
    }
    
    #endregion
}
