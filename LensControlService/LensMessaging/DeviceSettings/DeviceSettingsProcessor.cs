/*
 * Turns settings reads and updates into entity-update messages and queues them on
 * LensMessageSender, which only sends them once it is started. A device's settings are split by
 * name. A name that matches a SettingName attribute on a CalLControlSchema property fills that
 * property, and every other name goes into a plain name-to-value dictionary. Application and
 * device-software settings are flattened through JSON, and room settings are taken by name.
 * Telemetry policy is handed straight to TelemetryConfigurationService.
 */
using System.Reflection;
using System.Text.Json;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.Utilities;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging.DeviceSettings;

/// <summary>
/// Reports the settings of devices, the application and the room to the cloud as entity updates;
/// a device's call-control settings go by their cloud names, the rest by setting name.
/// </summary>
internal class DeviceSettingsProcessor
{
    /// <summary>
    /// Built once per process by reflection, mapping each setting name to its property; two
    /// properties with the same setting name would make ToDictionary throw when the type is first
    /// used, and properties without the attribute are never filled.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> CallControlProperties = typeof(CalLControlSchema).GetProperties()
        .Where(p => p.GetCustomAttribute<SettingNameAttribute>() != null)
        .ToDictionary(p => p.GetCustomAttribute<SettingNameAttribute>()!.Name);

    private readonly ILogger<DeviceSettingsProcessor> logger;
    private readonly LensMessageSender lensMessageSender;
    private readonly TelemetryConfigurationService telemetryConfigurationService;

    public DeviceSettingsProcessor(ILogger<DeviceSettingsProcessor> logger, LensMessageSender lensMessageSender,
        IKeyValueDatabase database, IFileSystem fileSystem, TelemetryConfigurationService telemetryConfigurationService)
    {
        this.logger = logger;
        this.lensMessageSender = lensMessageSender;
        this.telemetryConfigurationService = telemetryConfigurationService;
    }

    public void ProcessDeviceSettings(DeviceSettingsRead settingsRead, DeviceInfoStateEntityData device, bool isBatchUpdate)
    {
        CalLControlSchema callControl = new();
        Dictionary<string, string?> others = [];
        foreach (var setting in settingsRead.Settings)
        {
            // A matched setting always becomes a mutable, readable BaseStringProperty holding the
            // value as text, whatever type the device reported.
            if (CallControlProperties.TryGetValue(setting.Name, out var property))
            {
                property.SetValue(callControl, new BaseStringProperty
                {
                    Data = new PropertyData<string?> { Value = ValueOf(setting), Mutable = true, Readable = true }
                });
            }
            else
            {
                // The indexer lets a later setting with the same name overwrite an earlier one
                // instead of throwing.
                others[setting.Name] = ValueOf(setting);
            }
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Reporting {Count} settings of {DeviceId}, batch: {IsBatchUpdate}", settingsRead.Settings.Count, device.DeviceId, isBatchUpdate);
        }

        Send(device.DeviceId, new Valnenex { CallControl = callControl, Settings = others });
    }

    public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy) =>
        telemetryConfigurationService.ProcessTelemetrySettings(policy);

    public void ProcessAppSettings(string deviceId, object applicationSettings) =>
        Send(deviceId, new Valnenex { Settings = ToSettings(applicationSettings) });

    public void ProcessDeviceSoftwareSettings(string deviceId, DeviceSoftwareSettingsUpdated settings) =>
        Send(deviceId, new Valnenex { Settings = ToSettings(settings) });

    /// <summary>
    /// Unlike the indexer in ProcessDeviceSettings, ToDictionary throws ArgumentException if two
    /// room settings share a name.
    /// </summary>
    public void ProcessMtrSettings(string deviceId, MtrSettingsRead settingsRead) =>
        Send(deviceId, new Valnenex { Settings = settingsRead.Settings.ToDictionary(s => s.Name, ValueOf) });

    /// <summary>
    /// Every update names the entity by the given id and nests the values under Data.Com.Valnenex;
    /// it is only queued here.
    /// </summary>
    private void Send(string entityId, Valnenex valnenex) =>
        lensMessageSender.SendZooEntityUpdateMessage(new DeviceZooEntityUpdateData
        {
            EntityId = entityId,
            Data = new Data { Com = new Com { Valnenex = valnenex } }
        });

    /// <summary>
    /// Prefers the typed value's string form and falls back to ValueString only when Value is null,
    /// so Value 5 gives "5" even if ValueString is also set.
    /// </summary>
    private static string? ValueOf(ValnenexDeviceApi.Setting setting) => setting.Value?.ToString() ?? setting.ValueString;

    /// <summary>
    /// The values of an object's set properties, by name.
    /// </summary>
    private static Dictionary<string, string?> ToSettings(object settings) =>
        JsonSerializer.SerializeToElement(settings, settings.GetType(), DefaultJsonOptions.SerializeForDeviceBus).EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText());
}
