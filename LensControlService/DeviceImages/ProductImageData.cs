using System.Text.Json.Serialization;

namespace LensControlService.DeviceImages;

/// <summary>
/// Data object to store product image url, along with the tag key-value par to indicate the properties of the image
/// </summary>
public record ProductImageData
{
    /// <summary>
    /// Tag key name to identify what the Url's image is
    /// Eg. HIGHEST_PRIORITY, when settings tags are disabled
    /// Eg. FRONT, when form factor is provided from the tag
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; init; }

    /// <summary>
    /// This will be the url of the product image
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; init; }

    /// <summary>
    /// The url the image was downloaded from
    /// </summary>
    [JsonPropertyName("originUrl")]
    public string OriginUrl { get; init; }
}
