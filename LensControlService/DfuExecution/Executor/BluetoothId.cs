using System.Text.Json.Serialization;

namespace LensControlService.DfuExecution.Executor;

/// <summary>
/// Bluetooth identity from the supported-devices JSON; only a product id.
/// </summary>
public record BluetoothId
{
    [JsonPropertyName("pid")]
    public int Pid { get; init; }
}
