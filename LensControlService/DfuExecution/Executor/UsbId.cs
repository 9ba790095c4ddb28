/*
 * JSON model for a USB product and vendor ID, held as integers.
 */
using System.Text.Json.Serialization;

namespace LensControlService.DfuExecution.Executor;

public class UsbId
{
    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("vid")]
    public int Vid { get; set; }
}
