/*
 * Two JSON converters that accept an object where a scalar is expected. Each first parses the
 * whole value into a JsonDocument, then checks whether the reader stopped on EndObject, which
 * happens only when the value was an object. In that case it returns an empty string or
 * ErrorCode.Unknown; any other value is read from its raw text.
 */
using LensControlService.LensServiceApi.Messages;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json
{
    public class EmptyObjectToEmptyStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Any object counts, not only {}, so {"a":1} also yields an empty string.
            var jsonElement = JsonDocument.ParseValue(ref reader);

            // Check if the element is an object
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return string.Empty;
            }

            var valueAsString = jsonElement.RootElement.GetRawText();

            // Deserializing the raw text again with the same options turns "abc" back into the
            // string abc.
            return JsonSerializer.Deserialize<string>(valueAsString, options);
        }

        public override bool CanConvert(Type typeToConvert)
        {
            return true;
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, options);
        }
    }

    public class EnumToIntConveter : JsonConverter<ErrorCode>
    {
        public override ErrorCode Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var jsonElement = JsonDocument.ParseValue(ref reader);

            // Check if the element is an object
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return ErrorCode.Unknown;
            }
            var valueAsString = jsonElement.RootElement.GetRawText();

            // int.Parse accepts only a bare integer such as 3, which is cast to ErrorCode even if
            // no member has that value; a quoted "3" keeps its quotes in the raw text and throws
            // FormatException.
            return (ErrorCode)int.Parse(valueAsString);
        }

        public override bool CanConvert(Type typeToConvert)
        {
            return true;
        }

        public override void Write(Utf8JsonWriter writer, ErrorCode value, JsonSerializerOptions options)
        {
            // Writes the enum as its underlying number, for example 3, rather than its member
            // name.
            JsonSerializer.Serialize(writer, (int)value, options);
        }
    }

}
