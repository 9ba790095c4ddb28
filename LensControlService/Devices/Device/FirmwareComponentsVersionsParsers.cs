/*
 * Builds FirmwareComponentsVersions, a set of per-component firmware version strings, from either
 * a device's JSON report or a cloud rules document. It also turns a device JSON report into
 * name/version pairs for a cloud query by reflecting over the public properties of
 * FirmwareComponentsVersions. Blank input gives an empty result, but malformed JSON still throws
 * from the deserializer.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal static class FirmwareComponentsVersionsParsers
{
    /// <summary>
    /// Converts deviceJson to FirmwareComponentsVersions
    /// </summary>
    /// <param name="json">deviceJson string</param>
    /// <returns>FirmwareComponentsVersions object</returns>
    /// <exception cref="System.Text.Json.JsonException"></exception>
    public static FirmwareComponentsVersions FromDeviceJson(string json)
    {
        // Both blank text and a literal JSON null give a fresh empty object.
        return !string.IsNullOrWhiteSpace(json)
            ? JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, DefaultJsonOptions.Deserialize) ?? new FirmwareComponentsVersions()
            : new FirmwareComponentsVersions();
    }

    public static List<DeviceComponentInput> ConvertDeviceJsonToFirmwareQueryInput(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // These options differ from the DefaultJsonOptions used by FromDeviceJson: only
        // case-insensitive name matching is set.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        var deserializedJson = JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, options) ?? new FirmwareComponentsVersions();

        List<DeviceComponentInput> componentsList = [];
        // Every public property is a candidate, and the lower-cased property name, not the JSON
        // key, becomes the component name.
        foreach (var property in typeof(FirmwareComponentsVersions).GetProperties())
        {
            var value = property.GetValue(deserializedJson);
            // Properties whose value is null or prints as an empty string are left out of the
            // query.
            if (value == null || value.ToString() == string.Empty)
            {
                continue;
            }

            componentsList.Add(new DeviceComponentInput
            {
                Name = property.Name.ToString().ToLower(),
                Version = value.ToString() ?? ""
            });
        }

        return componentsList;
    }

    /// <summary>
    /// Extracts embedded versions from rules json document
    /// </summary>
    /// <param name="rulesJson">rules json document downloaded from cloud</param>
    [SuppressMessage("ReSharper", "SpecifyStringComparison")]
    public static FirmwareComponentsVersions FromRulesJsonDocument(Document rulesJson)
    {
        // DistinctBy keeps the first component of each type, so repeated types don't make
        // ToImmutableDictionary throw on a duplicate key. Lookups are case-sensitive.
        var dict = rulesJson.Components.DistinctBy(c => c.Type).ToImmutableDictionary(c => c.Type, c => c.Version);

        return new FirmwareComponentsVersions
        {
            Usb = dict.GetValueOrDefault("usb") ?? string.Empty,
            Base = dict.GetValueOrDefault("base") ?? string.Empty,
            Tuning = dict.GetValueOrDefault("tuning") ?? string.Empty,
            Pic = dict.GetValueOrDefault("pic") ?? string.Empty,
            Camera = dict.GetValueOrDefault("camera") ?? string.Empty,
            Headset = dict.GetValueOrDefault("hs") ?? string.Empty,
            HeadsetLanguage = dict.GetValueOrDefault("hslang") ?? string.Empty,
            Bluetooth = dict.GetValueOrDefault("bt") ?? string.Empty,
            Bc5 = dict.GetValueOrDefault("bc5") ?? string.Empty,
            Bc05 = dict.GetValueOrDefault("bc05") ?? string.Empty,
            Language = dict.GetValueOrDefault("lang") ?? string.Empty,
            Version = dict.GetValueOrDefault("version") ?? string.Empty,
            Hdv = dict.GetValueOrDefault("hdv") ?? string.Empty,
            Dcx = dict.GetValueOrDefault("dcx") ?? string.Empty,
            DiskPartition = dict.GetValueOrDefault("diskpartition") ?? string.Empty,
            Bootloader = dict.GetValueOrDefault("bootloader") ?? string.Empty,
            AuxProc = dict.GetValueOrDefault("auxproc") ?? string.Empty,
            TuningPackage = dict.GetValueOrDefault("tuningpackage") ?? string.Empty,
            InternalDeviceUsb = dict.GetValueOrDefault("internal_device.usb") ?? string.Empty,
            HpVersion = dict.GetValueOrDefault("hp-version") ?? string.Empty,
            SetId = dict.GetValueOrDefault("setId") ?? string.Empty
        };
    }
}
