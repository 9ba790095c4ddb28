/*
 * Holds the firmware metadata read from JSON: file name, version string and product id, under
 * snake-case property names.
 */
using System.Text.Json.Serialization;

namespace LensControlService.WUSDfuExecution;

public class WUSFirmwareFileMetadata
{
    [JsonPropertyName("firmware_file")]
    public string FileName { get; set; }
    
    [JsonPropertyName("version")]
    public string Version { get; set; }
    
    [JsonPropertyName("pid")]
    public int Pid { get; set; }
}
