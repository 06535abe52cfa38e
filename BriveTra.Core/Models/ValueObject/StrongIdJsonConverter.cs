using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

// ReSharper disable once CheckNamespace
namespace BriveTra.Core.Models.ValueObject;

/// <summary>
/// Reads an id sent as 17, "17" or {"value":17}; writes it as a number.
/// </summary>
public sealed class StrongIdJsonConverter<T> : JsonConverter<T> where T : struct, IStrongId<T, ulong>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        ulong value = 0;
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // Numbers that are not a plain unsigned integer go through double: 17.9 becomes
                // 17, -5 becomes 0.
                value = reader.TryGetUInt64(out var n) ? n : (ulong)Math.Max(0, reader.GetDouble());
                break;
            case JsonTokenType.String:
                // An unparsable string leaves value at 0 instead of throwing.
                ulong.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                break;
            case JsonTokenType.StartObject:
                // ParseValue consumes the whole object, leaving the reader on its end token as a
                // converter must.
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        // Only a "value" property, in any case, is read; an object without one
                        // gives id 0.
                        if (prop.Name.Equals("value", StringComparison.OrdinalIgnoreCase))
                            return Read(prop.Value);
                    }
                }
                break;
            case JsonTokenType.Null:
                // A JSON null gives id 0.
                break;
            default:
                throw new JsonException($"Cannot read {typeof(T).Name} from {reader.TokenType}");
        }
        return Create(value);
    }

    private static T Read(JsonElement element)
    {
        // Inside an object the value may be a number or a string; 17.5 gives 0 here, whereas 17.5
        // read directly gives 17.
        var text = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
        return Create(value);
    }

    /// <summary>
    /// T must have a constructor taking one ulong; otherwise this throws at run time.
    /// </summary>
    private static T Create(ulong value) => (T)Activator.CreateInstance(typeof(T), value)!;

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value.Value);

    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Create(ulong.Parse(reader.GetString()!, CultureInfo.InvariantCulture));

    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.Value.ToString(CultureInfo.InvariantCulture));
}
