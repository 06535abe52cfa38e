/*
 * Reads and writes DateTime and DateTime? values in Newtonsoft.Json history models, parsing
 * strings as UTC and writing the round-trip format.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace BriveTra.Core.Models.Trading.History;

/// <summary>
/// Newtonsoft.Json date converter for history dates: ISO 8601 or "yyyy-MM-dd HH:mm:ss", written as ISO 8601.
/// </summary>
public sealed class CustomDateTimeConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
        => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        // A null token gives null for DateTime? but DateTime.MinValue for DateTime.
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(DateTime?) ? null : default(DateTime);
        // A token already read as a DateTime is returned as it is, without the UTC adjustment
        // below.
        if (reader.Value is DateTime dateTime)
            return dateTime;
        // A string without an offset is taken as UTC and one with an offset is converted to UTC;
        // either way Kind is Utc.
        return DateTime.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value is DateTime dateTime)
            writer.WriteValue(dateTime.ToString("o", CultureInfo.InvariantCulture));
        else
            writer.WriteNull();
    }
}
