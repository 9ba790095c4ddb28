/*
 * Reads a nullable boolean from either a JSON boolean or a string such as "true", and writes it
 * back as a lowercase string. An empty string reads as null, and other strings or token types
 * throw JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json
{
    public class StringToNullableBooleanConverter : JsonConverter<bool?>
    {
        public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                string? stringValue = reader.GetString();
                if (string.IsNullOrEmpty(stringValue))
                {
                    return null;
                }

                // bool.TryParse ignores case and surrounding whitespace, so "True" and " false "
                // both parse, while "yes" or "1" reaches the throw below.
                if (bool.TryParse(stringValue, out var booleanValue))
                {
                    return booleanValue;
                }

                throw new JsonException($"The value '{stringValue}' is not a valid boolean string.");
            }

            if (reader.TokenType == JsonTokenType.True || reader.TokenType == JsonTokenType.False)
            {
                return reader.GetBoolean();
            }

            throw new JsonException($"Unexpected token parsing boolean. Expected String or Boolean, got {reader.TokenType}.");
        }

        public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
        {
            // Always serialize as string "true" or "false"
            if (value.HasValue)
            {
                // bool.ToString gives "True" or "False", which lowercasing turns into the JSON
                // string "true" or "false"; null is written as a JSON null, not a string.
                writer.WriteStringValue(value.Value.ToString().ToLowerInvariant());
            }
            else
            {
                writer.WriteNullValue();
            }
        }      
    }
}
