/*
 * Describes a cloud entity update whose properties sit under a fixed Data, Com, Valnenex nesting;
 * each level defaults to an empty object so the path is present when serialized, and only the
 * Valnenex groups that are set are written.
 */
using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// An update of an entity's properties in the cloud.
/// </summary>
public record DeviceZooEntityUpdateData
{
    public string EntityId { get; init; } = string.Empty;
    public Data Data { get; init; } = new();
}

public record Data
{
    public Com Com { get; init; } = new();
}

public record Com
{
    public Valnenex Valnenex { get; init; } = new();
}

public record Valnenex
{
    /// <summary>
    /// Leaving a group null omits it from the JSON, so one update can carry only the properties it
    /// changes.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagementSchema? ManagementSchema { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CalLControlSchema? CallControl { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string?>? Settings { get; init; }
}

/// <summary>
/// The telemetry properties as the cloud shows them.
/// </summary>
public record ManagementSchema
{
    public BaseBoolProperty? ReportsEnabled { get; init; }
    public BaseStringProperty? ReportsServer { get; init; }
}
