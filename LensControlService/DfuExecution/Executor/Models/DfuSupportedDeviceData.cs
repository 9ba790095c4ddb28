/*
 * One supported-device entry from a JSON list; which ID object is present decides whether it is
 * matched over USB, Bluetooth or IP.
 */
using System.Text.Json.Serialization;

namespace LensControlService.DfuExecution.Executor.Models;

public record DfuSupportedDeviceData
{
    [JsonPropertyName("LensProductId")]
    public string LensProductId { get; init; }

    [JsonPropertyName("bluetoothId")]
    public BluetoothId BluetoothId { get; init; }

    [JsonPropertyName("usbId")]
    public UsbId UsbId { get; init; }

    [JsonPropertyName("pipeId")]
    public PipeId PipeId { get; init; }
}
