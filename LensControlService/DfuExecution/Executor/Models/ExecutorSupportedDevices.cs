/*
 * Contents of one supported-devices JSON file: the executor file name plus the device entries it
 * can update.
 */
using System.Text.Json.Serialization;

namespace LensControlService.DfuExecution.Executor.Models
{
    public class ExecutorSupportedDevices
    {
        [JsonPropertyName("fileName")]
        public string FileName { get; set; }

        [JsonPropertyName("supportedDevices")]
        public IEnumerable<DfuSupportedDeviceData> SupportedDevices { get; set; }
    }
}
