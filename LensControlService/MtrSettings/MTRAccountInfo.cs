/*
 * JSON shape of an account with optional snake_case display-name and email fields.
 */
using System.Text.Json.Serialization;

namespace LensControlService.MtrSettings
{
    internal class MTRAccountInfo
    {
        [JsonPropertyName("display_name")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }
    }
}
