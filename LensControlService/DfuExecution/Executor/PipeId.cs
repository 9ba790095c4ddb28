/*
 * JSON model for the pipe ID matched against a device's LensProductId.
 */
using System.Text.Json.Serialization;

namespace LensControlService.DfuExecution.Executor;

public class PipeId
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
}
