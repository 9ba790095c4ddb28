using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// A message to the cloud: its type, and for a request or reply the frame id and status that
/// pair it with the cloud's message of the same name.
/// </summary>
public record OutgoingLensMessage : ILensMessage
{
    public string Type { get; init; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FrameId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResponseStatus? Status { get; init; }

    public DateTime EventTime { get; init; }

    public string? ProxyAgent { get; init; }

    public object Payload { get; init; } = new();
}
