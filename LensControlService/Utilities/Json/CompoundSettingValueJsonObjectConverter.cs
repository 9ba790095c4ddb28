/*
 * Reads a loosely typed JSON setting value into a plain CLR object: a string, a long, a bool, a
 * list of strings or null. Any other token, a non-integer number, or an array holding anything but
 * strings throws JsonException. Writing serializes the value by its runtime type with the given
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json
{
    public class CompoundSettingValueJsonObjectConverter : JsonConverter<object>
    {
        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A number such as 42 becomes a boxed long, while 4.5 or a value beyond the long range
            // fails TryGetInt64 and throws; an object lands in the default arm and throws.
            return reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.TryGetInt64(out long intValue) ? (object)intValue : throw new JsonException("Expected an integer value."),
                JsonTokenType.True or JsonTokenType.False => reader.GetBoolean(),
                JsonTokenType.StartArray => ReadArray(ref reader),
                JsonTokenType.Null => null,
                _ => throw new JsonException($"Unexpected token type: {reader.TokenType}")
            };
        }

        private static List<string> ReadArray(ref Utf8JsonReader reader)
        {
            var values = new List<string>();
            // reader.Read moves past StartArray onto each element, and the loop stops on EndArray,
            // leaving the reader there as the converter contract requires; [] yields an empty
            // list, and a nested array or a null element throws.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType != JsonTokenType.String)
                {
                    throw new JsonException("Expected a string value in the array.");
                }

                var item = reader.GetString() ?? throw new JsonException("Expected a string value in the array.");
                values.Add(item);
            }
            return values;
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
