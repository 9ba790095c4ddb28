/*
 * Confirms that a requested device setting change took effect by polling: it waits, reads the
 * current setting through a caller-supplied delegate, and compares the result to the request, up
 * to five times at 500 ms intervals. IsSettingEqual chooses the comparison by which value kind the
 * read setting carries. Compound values go through CompoundValuesSequenceEquals, which drops
 * children the metadata marks unreadable, keeps only the read children that were requested, and
 * compares both sides sorted by name with their string and enum text lowercased. A read error or a
 * request flagged to skip verification ends with null, and running out of attempts throws.
 */
using System.Text.Json;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.ValnenexBus;

public class SettingVerifier
{
    private readonly ILogger logger;
    /// <summary>
    /// Together with the interval, the five attempts mean at least 2.5 seconds pass before a
    /// mismatch is reported as an exception.
    /// </summary>
    private const int MaxRetryAttempts = 5;
    private const int RetryIntervalMilliseconds = 500;

    public SettingVerifier(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns the matching setting, or null when verification is skipped or a read fails.
    /// Cancellation during the delay propagates as an exception, but a cancellation exception
    /// thrown by the read delegate is caught like any other error and yields null.
    /// </summary>
    public async Task<Setting?> VerifySettingHasBeenSetAsync(Func<CancellationToken, Task<Setting?>> getCurrentSettingAsync,
        DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken)
    {
        if (settingRequestData.SkipVerification)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Skipping verification for changed setting {SettingName}.",
                    settingRequestData.SettingName);
            }

            return null;
        }

        var attemptNumber = 1;

        while (attemptNumber <= MaxRetryAttempts)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Attempt {Attempt} to verify setting {SettingName} change.",
                    attemptNumber, settingRequestData.SettingName);
            }

            // The delay comes before every read, including the first, so the first comparison
            // happens 500 ms after the call.
            await Task.Delay(RetryIntervalMilliseconds, cancellationToken);
            
            Setting? currentSetting = null;
            try
            {
                currentSetting = await getCurrentSettingAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace(ex, "Error getting current {SettingName} setting. Setting unverifiable and will be treated as set.",  settingRequestData.SettingName);
                }

                return null;
            }
            
            // A null read counts as a mismatch and is retried.
            if (currentSetting != null && IsSettingEqual(currentSetting, settingRequestData))
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace("Setting {SettingName} for device {DevicePath} changed and verified.",
                        settingRequestData.SettingName, settingRequestData.Path);
                }

                return currentSetting;
            }

            attemptNumber++;
        }

        throw new InvalidOperationException(
            $"After {MaxRetryAttempts} attempts, the correct setting value for {settingRequestData.SettingName} for device {settingRequestData.Path} could not be verified.");
    }

    private static bool IsSettingEqual(Setting setting, DeviceSettingRequestData settingRequestData)
    {
        // When both the request and the device are in auto mode, the values are not compared at
        // all.
        if (settingRequestData.AutoMode && setting.AutoMode)
        {
            return true;
        }

        if (settingRequestData.SettingValue != null)
        {
            // The request value is compared through its text form. The first branch whose kind the
            // read setting carries decides the result; for example "5" against ValueInt 5 gives
            // true. If the text does not parse for that kind, as with "abc" against ValueInt,
            // checking moves on to the next kind.
            var newValueString = settingRequestData.SettingValue.ToString()!;

            if (setting.ValueInt != null && long.TryParse(newValueString, out var intResult))
            {
                return setting.ValueInt == intResult;
            }

            if (setting.ValueBool != null && bool.TryParse(newValueString, out var boolResult))
            {
                return setting.ValueBool == boolResult;
            }

            // Case is ignored, so a request of "Auto" matches a read value of "auto".
            if (!string.IsNullOrEmpty(setting.ValueString))
            {
                return string.Equals(setting.ValueString, newValueString, StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrEmpty(setting.ValueEnum))
            {
                return string.Equals(setting.ValueEnum, newValueString, StringComparison.OrdinalIgnoreCase);
            }

            // The request text is treated as JSON for a jagged array of compound values; text that
            // does not parse gives false rather than an exception.
            if (setting.ValueStructArray != null && !string.IsNullOrEmpty(newValueString))
            {
                try
                {
                    var settingValueArray = setting.ValueStructArray;
                    var requestValueArray =
                        JsonSerializer.Deserialize<BusListSettingsValueCompound[][]>(newValueString);
                    return Utilities.Utilities.NullableJaggedArrayEquals(settingValueArray, requestValueArray);
                }
                catch (JsonException)
                {
                    return false;
                }
            }
        }

        // Also reached when a plain value was requested but none of the value kinds above applied
        // to the read setting.
        if (settingRequestData.SettingValueCompound != null)
        {
            return CompoundValuesSequenceEquals(setting, settingRequestData);
        }

        return false;
    }

    private static bool CompoundValuesSequenceEquals(Setting setting, DeviceSettingRequestData settingRequestData)
    {
        var settingValue = setting.ValueCompound;
        var settingRequested = settingRequestData.SettingValueCompound;

        // Both null counts as equal; only one null counts as different.
        if (settingValue == null || settingRequested == null)
        {
            return settingValue == settingRequested;
        }

        var filteredSettingRequested = FilterReadableSettings(settingRequested, setting.Meta);

        var normalizedSettingValue = NormalizeCompoundValues(FilterModifiedSettings(settingValue, filteredSettingRequested));
        var normalizedSettingRequested = NormalizeCompoundValues(filteredSettingRequested);

        // Compares element by element in name order with the element type's Equals. For example, a
        // request of [b="ON", a=1] against a read of [a=1, b="on", c=2] reduces the read side to a
        // and b, lowercases both sides, and matches.
        return normalizedSettingValue.SequenceEqual(normalizedSettingRequested);
    }

    private static IEnumerable<BusListSettingsValueCompound>
        NormalizeCompoundValues(IEnumerable<BusListSettingsValueCompound> compoundValues)
    {
        return compoundValues
            .OrderBy(item => item.Name)
            .Select(item => item with
            {
                ValueString = item.ValueString?.ToLower() ?? item.ValueEnum?.ToLower(),
                ValueEnum = item.ValueEnum?.ToLower() ?? item.ValueString?.ToLower()
            });
    }

    private static IEnumerable<BusListSettingsValueCompound> FilterReadableSettings(
        IEnumerable<BusListSettingsValueCompound> settingRequested, BusListSettingsMetadata settingMeta)
    {
        // ToDictionary throws on repeated keys, and a null metadata entry or a null name is keyed
        // as an empty string.
        var metaDict = settingMeta.Compound?.ToDictionary(m => m?.Name ?? "");

        // With no compound metadata, every requested child is compared.
        if (metaDict is not { Count: > 0 })
        {
            return settingRequested;
        }

        // A child with no metadata entry is checked against a freshly constructed entry, so it is
        // kept only if that default reports readable.
        return settingRequested.Where(item =>
            metaDict.GetValueOrDefault(item.Name, new BusListSettingsMetadataCompound()).IsReadable == true);
    }

    private static IEnumerable<BusListSettingsValueCompound> FilterModifiedSettings(
        IEnumerable<BusListSettingsValueCompound> settingValue, IEnumerable<BusListSettingsValueCompound> settingRequested)
    {
        var modifiedSettings = settingRequested.Select(s => s.Name);

        // Read children that were not part of the request are ignored, so changing one child does
        // not require the others to match.
        return settingValue.Where(item => modifiedSettings.Contains(item.Name)).OrderBy(item => item.Name);
    }

    /// <summary>
    /// Makes each requested child carry the same field kinds as the read child with the same name.
    /// When the read child has only a string, the request's enum field is set to the read child's
    /// null enum, and the reverse applies for an enum-only read child. Unmatched children, and
    /// those whose read counterpart has both fields, are returned unchanged. ToDictionary throws if
    /// two read children share a name.
    /// </summary>
    private static List<BusListSettingsValueCompound> NormalizeSettingValues(
        IEnumerable<BusListSettingsValueCompound> settingRequested,
        IEnumerable<BusListSettingsValueCompound> settingValue)
    {
        var referenceDict = settingValue.ToDictionary(r => r.Name);

        return settingRequested.Select(item =>
        {
            if (!referenceDict.TryGetValue(item.Name, out var reference))
            {
                return item;
            }

            if (reference is { ValueString: not null, ValueEnum: not null })
            {
                return item;
            }

            if (reference is { ValueString: not null } && item.ValueString is not null)
            {
                return item with { ValueEnum = reference.ValueEnum };
            }

            if (reference is { ValueEnum: not null } && item.ValueEnum is not null)
            {
                return item with { ValueString = reference.ValueString };
            }

            return item;
        }).ToList();
    }
}
