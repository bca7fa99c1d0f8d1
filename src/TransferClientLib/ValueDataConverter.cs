/*
 * Lets System.Text.Json read a ValueData sent as null or as an empty string by mapping both to
 * null; other values are read and written by JsonSerializer with the same options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace TransferClientLib
{
    /// <summary>
    /// Conversion class for deserializing a Json string into ValueData.
    /// </summary>
    public class ValueDataConverter : JsonConverter<ValueData>
    {
        public override ValueData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // An empty JSON string is handled like a JSON null, so a property sent as "" becomes
            // null rather than a parse error.
            if (reader.TokenType == JsonTokenType.Null || (reader.TokenType == JsonTokenType.String && reader.GetString() == ""))
            {
                return null;
            }
            return JsonSerializer.Deserialize<ValueData>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, ValueData value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                // A null ValueData is written as the JSON null literal.
                writer.WriteNullValue();
            }
            else
            {
                JsonSerializer.Serialize(writer, value, options);
            }
        }
    }
}
