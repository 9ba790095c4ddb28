/*
 * Works out which cloud firmware release a device is running. It asks the cloud for a matched
 * version, and if the response has no hardware product that answer is used directly. Otherwise it
 * parses the component versions of every listed release, tries an exact version match, and then
 * scores each release by how many device components agree with it. Query or parsing failures fall
 * back to the reported version, while an unexpected error or an unresolved score gives an empty
 * string. The score table and log id are instance fields shared across calls.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;


namespace LensControlService.Devices.Device;

[SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
internal class FuzzyCloudFirmwareMatcher
{
    private readonly ILogger logger;
    private readonly IGraphQlQuery graphQlQuery;

    /// <summary>
    /// Running score per cloud version. It is filled by FindBestMatchingFirmware and incremented by
    /// the comparison helpers.
    /// </summary>
    private readonly Dictionary<string, int> versionToScore = [];
    /// <summary>
    /// A short tag put on log lines so that entries from one lookup can be told apart. It is
    /// replaced at the start of each call.
    /// </summary>
    private string id = string.Empty;

    internal FuzzyCloudFirmwareMatcher(ILogger logger, IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
    }

    internal async Task<string> GetFirmwareVersionAsync(string lensPid, List<DeviceComponentInput> deviceComponentCloudInput, string currentVersion, FirmwareComponentsVersions deviceComponents, CancellationToken cancellationToken)
    {
        try
        {
            id = Identifier.New(8);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{id}] Looking for best firmware version for PID \"{lensPid}\", firmware \"{currentVersion}\" with components {deviceComponents}");
            }

            // With no device components there is nothing to compare, so the reported version is
            // accepted as it is.
            if (deviceComponents.IsEmpty())
            {
                return currentVersion;
            }

            MatchedFirmwareResponse matchedFirmwareResponse;
            try
            {
                matchedFirmwareResponse = await graphQlQuery.GetMatchedFirmwareVersionAsync(deviceComponentCloudInput, lensPid, currentVersion, cancellationToken);
            }
            catch
            {
                // Any query failure, cancellation included, returns the reported version instead
                // of reaching the outer catch.
                return currentVersion;
            }

            if (matchedFirmwareResponse.HardwareProduct == null)
            {
                // Without a hardware product there is no release list to check, so the cloud's
                // matched version is returned unchecked.
                return matchedFirmwareResponse.MatchedVersion;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Start Cloudless firmware Matcher for " + lensPid + " with reported version " + currentVersion);
            }

            List<(string Version, FirmwareComponentsVersions)> allVersionsWithComponentsInformation;
            try
            {
                // A missing node, build or rules document on any edge throws here and falls back
                // to the reported version.
                allVersionsWithComponentsInformation = matchedFirmwareResponse.HardwareProduct.SoftwareReleases.Edges
                    .Select(e => (e.Node.Version, jsonDocument: e.Node.ProductBuild.Rules.Document))
                    .Select(pair => (pair.Version, FirmwareComponentsVersionsParsers.FromRulesJsonDocument(pair.jsonDocument)))
                    .Distinct()
                    .ToList();
            }
            catch
            {
                return currentVersion;
            }

            if (allVersionsWithComponentsInformation.Count == 0)
            {
                return currentVersion;
            }

            // Exact match
            try
            {
                // VersionsHelper.Compare decides equality, so the cloud's spelling of the version
                // is what gets returned. When nothing matches, FirstOrDefault yields a default
                // tuple whose null Version fails the check. Comparison errors fall through to the
                // next step.
                var exactMatchingCloudVersion = allVersionsWithComponentsInformation
                    .FirstOrDefault(d => VersionsHelper.Compare(d.Version, currentVersion) == 0).Version;
                if (!string.IsNullOrEmpty(exactMatchingCloudVersion))
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"[{id}] Current version \"{currentVersion}\" verified with cloud firmware \"{exactMatchingCloudVersion}\"");
                    }

                    return exactMatchingCloudVersion;
                }
            }
            catch
            {
            }

            // A single release that did not match exactly leaves a non-blank reported version in
            // place. Fuzzy scoring runs only with two or more releases or with a blank reported
            // version.
            if (OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(currentVersion, allVersionsWithComponentsInformation))
            {
                return currentVersion;
            }

            // Fuzzy match
            var matchedVersion = FindBestMatchingFirmware(allVersionsWithComponentsInformation, deviceComponents);
            if (!string.IsNullOrEmpty(matchedVersion))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"[{id}] Found cloud firmware \"{matchedVersion}\"");
                }

                return matchedVersion;
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, $"[{id}] Error while getting cloud firmware");
            }
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"[{id}] Could not find cloud firmware");
        }

        return string.Empty;
    }

    private bool OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(string currentVersion, List<(string, FirmwareComponentsVersions)> allCloudFirmwareData)
    {
        return allCloudFirmwareData.Count == 1 && !string.IsNullOrWhiteSpace(currentVersion);
    }

    /// <summary>
    /// Scores each release by how many component pairs agree, then returns the release with the top
    /// score only when no other release reaches it.
    /// </summary>
    private string FindBestMatchingFirmware(IEnumerable<(string Version, FirmwareComponentsVersions Components)> allCloudFirmwareData, FirmwareComponentsVersions deviceComponents)
    {
        foreach (var (cloudVersion, firmwareComponentsVersions) in allCloudFirmwareData)
        {
            versionToScore.Add(cloudVersion, 0);

            // There are nine checks, each worth at most one point, so a release scores from 0 to
            // 9.
            CheckAndScore(firmwareComponentsVersions.Base, cloudVersion, deviceComponents.Base);
            CheckAndScore(firmwareComponentsVersions.Usb, cloudVersion, deviceComponents.Usb);
            CheckAndScore(firmwareComponentsVersions.Bluetooth, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(firmwareComponentsVersions.Headset, cloudVersion, deviceComponents.Headset);

            // Cross pairs also count. The device's Usb value is checked against the release's
            // Base, Bluetooth and HeadsetLanguage, and its Bluetooth value against Bc5 and Bc05,
            // so one device value can add several points.
            CheckAndScore(firmwareComponentsVersions.Base, cloudVersion, deviceComponents.Usb);
            CheckAndScore(firmwareComponentsVersions.Bluetooth, cloudVersion, deviceComponents.Usb);

            CheckAndScore(firmwareComponentsVersions.Bc5, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(firmwareComponentsVersions.Bc05, cloudVersion, deviceComponents.Bluetooth);

            CheckAndScore(firmwareComponentsVersions.HeadsetLanguage, cloudVersion, deviceComponents.Usb);

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace($"[{id}] Comparing device components to cloud firmware \"{cloudVersion}\" with components {firmwareComponentsVersions} scored {versionToScore[cloudVersion]}");
            }
        }

        //* Find highest score for fuzzy match. Return if score = 0 or if multiple best result found
        var bestScore = versionToScore.Values.Aggregate((previousBest, current) => current > previousBest ? current : previousBest);
        // A best score of zero means no component agreed with any release, so no guess is made.
        if (bestScore == 0)
        {
            return string.Empty;
        }

        // A tie at the top counts as ambiguous: scores 3, 3 and 1 give an empty result, while 4, 3
        // and 1 return the release scoring 4.
        if (versionToScore.Count(v => v.Value >= bestScore) > 1)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"[{id}] Multiple versions match");
            }

            return string.Empty;
        }

        return versionToScore.First(v => v.Value == bestScore).Key;
    }



    private void CheckAndScore(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // A blank value on either side scores nothing, so components that the release or the
        // device lacks neither help nor hurt.
        if (string.IsNullOrWhiteSpace(cloudComponent) || string.IsNullOrWhiteSpace(deviceComponent))
        {
            return;
        }

        try
        {
            // Any parse failure, such as a non-hex digit or a value too large for int, drops to a
            // case-insensitive text comparison.
            CompareComponentsAsNumeric(cloudComponent, cloudVersion, deviceComponent);
        }
        catch
        {
            CompareComponentsAsString(cloudComponent, cloudVersion, deviceComponent);
        }
    }

    [SuppressMessage("Roslynator", "RCS1085:Use auto-implemented property")]
    private void CompareComponentsAsNumeric(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // Only the cloud value loses a 0x prefix. A prefixed device value fails to parse and goes
        // to the string comparison.
        cloudComponent = cloudComponent.Replace("0x", "").Replace("0X", "");
        var parsedCloudComponentAsInt = int.Parse(cloudComponent, NumberStyles.HexNumber);
        var parsedDeviceComponentAsInt = int.Parse(deviceComponent, NumberStyles.HexNumber);
        // The device value is read as both hex and decimal. For cloud 0x10 (16), device 10 matches
        // as hex and device 16 matches as decimal. A device value like 1A fails the decimal parse
        // and falls back to text.
        var parsedDeviceComponentAsDecimalInt = int.Parse(deviceComponent, NumberStyles.Integer);
        if (parsedCloudComponentAsInt == parsedDeviceComponentAsInt || parsedCloudComponentAsInt == parsedDeviceComponentAsDecimalInt)
        {
            versionToScore[cloudVersion]++;
        }
    }

    [SuppressMessage("Roslynator", "RCS1085:Use auto-implemented property")]
    private void CompareComponentsAsString(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // Uses trimmed, lower-cased equality, so cloud " V2.1 " matches device "v2.1".
        if (cloudComponent.Trim().ToLower() == deviceComponent.Trim().ToLower())
        {
            versionToScore[cloudVersion]++;
        }
    }
}
