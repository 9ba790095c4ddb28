/*
 * System.Text.Json converter that writes a value with the values of chosen property names replaced
 * by a fixed mask string. Write serializes the value with default options, parses the text back
 * into a JsonDocument, and copies the tree to the writer recursively. At any depth, it puts the
 * mask in place of the value wherever an object property's name is in the set. Read does no
 * masking and deserializes with default options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json
{
    public class JsonPropertyMaskingConverter : JsonConverter<object>
    {
        private readonly HashSet<string> propertiesToMask;
        private readonly string mask;

        public JsonPropertyMaskingConverter(List<string> propertiesToMask, string mask = "******")
        {
            // The set ignores case, so "Password" in the list also masks "password" and
            // "PASSWORD".
            this.propertiesToMask = new HashSet<string>(propertiesToMask, StringComparer.OrdinalIgnoreCase);
            this.mask = mask;
        }

        public override bool CanConvert(Type typeToConvert)
        {
            return true;
        }

        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // No options are passed, so this converter is not applied again; for the target type
            // object the result is a JsonElement.
            return JsonSerializer.Deserialize<object>(ref reader);
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            // Serializing without the passed options keeps this converter out of the inner call,
            // so Write does not recurse into itself; property names therefore follow default
            // naming, which keeps the CLR names as declared.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(value));
            WriteElement(writer, document.RootElement);
        }

        private void WriteElement(Utf8JsonWriter writer, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in element.EnumerateObject())
                    {
                        writer.WritePropertyName(property.Name);
                        // The whole value is replaced even when it is an object or array, so
                        // {"token":{"a":1}} becomes {"token":"******"} with the default mask.
                        if (propertiesToMask.Contains(property.Name))
                        {
                            writer.WriteStringValue(mask);
                        }
                        else
                        {
                            WriteElement(writer, property.Value);
                        }
                    }
                    writer.WriteEndObject();
                    break;

                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var arrayElement in element.EnumerateArray())
                    {
                        WriteElement(writer, arrayElement);
                    }
                    writer.WriteEndArray();
                    break;

                default:
                    // Strings, numbers, booleans and null are copied unchanged.
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
