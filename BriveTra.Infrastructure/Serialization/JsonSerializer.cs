/*
 * Wraps System.Text.Json behind a lazily created singleton with two fixed option sets, one that
 * keeps declared property names and one that writes camelCase names. Both match property names
 * without regard to case when reading, leave out null properties when writing, accept numbers
 * given as strings, and write enums as camelCase strings while still reading integer enum values.
 * Malformed JSON during deserialization yields a default result and a warning through LogManager
 * instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Serialization;

/// <summary>
/// JSON serialization utilities with optimized configurations.
/// </summary>
public sealed class JsonSerializer
{
    private static readonly Lazy<JsonSerializer> _instance = new(() => new JsonSerializer());
    
    private readonly JsonSerializerOptions _defaultOptions;
    private readonly JsonSerializerOptions _camelCaseOptions;

    /// <summary>
    /// Gets the singleton instance of the JSON serializer.
    /// </summary>
    public static JsonSerializer Instance => _instance.Value;

    /// <summary>
    /// Exposed so that MessageDeserializer can map JsonElement payloads with the same settings.
    /// </summary>
    internal JsonSerializerOptions DefaultOptions => _defaultOptions;

    private JsonSerializer()
    {
        _defaultOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };

        _camelCaseOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
    }

    /// <summary>
    /// Deserializes JSON string to object of type <typeparamref name="T"/>.
    /// </summary>
    public T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;

        try
        {
            // Only JsonException is caught, and other exception types reach the caller; for a
            // reference type the JSON text null also yields null, the same result a parse failure
            // gives.
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, _defaultOptions);
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(JsonSerializer),
                message: $"Failed to deserialize JSON string.",
                exception: ex);
            return default;
        }
    }

    /// <summary>
    /// Deserializes UTF8 bytes to object of type <typeparamref name="T"/>.
    /// </summary>
    public T? Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.IsEmpty)
            return default;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(utf8Json, _defaultOptions);
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(JsonSerializer),
                message: "Failed to deserialize UTF8 JSON payload.",
                exception: ex);
            return default;
        }
    }

    /// <summary>
    /// Serializes object to JSON string with default options.
    /// </summary>
    public string Serialize<T>(T value)
    {
        // A null value gives the JSON text null without calling the serializer.
        if (value is null)
            return "null";

        return System.Text.Json.JsonSerializer.Serialize(value, _defaultOptions);
    }

    /// <summary>
    /// Serializes object to JSON string with camelCase property naming.
    /// </summary>
    public string SerializeCamelCase<T>(T value)
    {
        if (value is null)
            return "null";

        return System.Text.Json.JsonSerializer.Serialize(value, _camelCaseOptions);
    }

    /// <summary>
    /// Serializes object to UTF8 bytes.
    /// </summary>
    public byte[] SerializeToUtf8Bytes<T>(T value)
    {
        // Unlike Serialize, a null value here gives an empty array, not the UTF-8 bytes of null.
        if (value is null)
            return Array.Empty<byte>();

        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, _defaultOptions);
    }

    /// <summary>
    /// Tries to deserialize JSON string to object.
    /// </summary>
    public bool TryDeserialize<T>(string json, out T? result)
    {
        result = default;
        
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            result = System.Text.Json.JsonSerializer.Deserialize<T>(json, _defaultOptions);
            // Returns false when the JSON is the literal null even though parsing succeeded; for a
            // non-nullable value type the check is always true.
            return result is not null;
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(JsonSerializer),
                message: "Failed to deserialize JSON string (TryDeserialize).",
                exception: ex);
            return false;
        }
    }
}
