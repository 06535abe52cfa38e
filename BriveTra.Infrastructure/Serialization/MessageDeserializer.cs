/*
 * Reads WebSocket envelopes, JSON objects with eventType, eventOwner, subscriptionType and value
 * fields, into WebSocketMessage instances. Each public method parses the text into a JsonDocument
 * and rejects a root that is not an object. The header fields are read through helpers that accept
 * camelCase or PascalCase names and numbers written either as JSON numbers or as numeric strings.
 * The value field is either mapped to T with the shared JsonSerializer options or kept as a cloned
 * JsonElement for later mapping, and malformed JSON is logged through LogManager and yields null.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Serialization;

/// <summary>
/// Typed helper for deserializing WebSocket envelopes.
/// </summary>
public sealed class MessageDeserializer
{
    private static readonly Lazy<MessageDeserializer> _instance = new(() => new MessageDeserializer());

    private readonly JsonSerializer _serializer;

    /// <summary>
    /// Gets the singleton instance of the message deserializer.
    /// </summary>
    public static MessageDeserializer Instance => _instance.Value;

    private MessageDeserializer()
    {
        // The JsonSerializer singleton is used here only for its DefaultOptions.
        _serializer = JsonSerializer.Instance;
    }

    /// <summary>
    /// Deserializes a WebSocket message payload into a strongly typed envelope.
    /// </summary>
    public WebSocketMessage<T>? DeserializeWebSocketMessage<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, which is caught below;
            // the document is disposed when the method returns, so every element read happens
            // inside this block.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // A missing or unreadable eventType becomes the enum value -1, so callers still get an
            // envelope; a JSON value of 7 and the string "7" both give 7.
            var eventType = (EnWebSocketEventType)(TryGetInt32(root, "eventType", "EventType") ?? -1);
            var eventOwner = TryGetInt64(root, "eventOwner", "EventOwner");
            var subscriptionType = TryGetInt32(root, "subscriptionType", "SubscriptionType");

            // A missing value field still produces an envelope with a default Value, so null comes
            // back only for empty input, a root that is not an object, or a JSON error.
            if (!TryGetProperty(root, "value", "Value", out var valueElement))
            {
                return new WebSocketMessage<T>
                {
                    EventType = eventType,
                    EventOwner = eventOwner,
                    SubscriptionType = subscriptionType,
                    Value = default
                };
            }

            // A value that cannot be mapped to T raises JsonException, so the whole method returns
            // null instead of an envelope.
            var value = System.Text.Json.JsonSerializer.Deserialize<T>(valueElement, _serializer.DefaultOptions);

            return new WebSocketMessage<T>
            {
                EventType = eventType,
                EventOwner = eventOwner,
                SubscriptionType = subscriptionType,
                Value = value
            };
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(MessageDeserializer),
                message: $"Failed to deserialize WebSocket message.",
                exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Deserializes the websocket envelope while preserving the payload as raw element for deferred mapping.
    /// </summary>
    public WebSocketMessage<object?>? DeserializeRawWebSocketMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            var eventType = (EnWebSocketEventType)(TryGetInt32(root, "eventType", "EventType") ?? -1);
            var eventOwner = TryGetInt64(root, "eventOwner", "EventOwner");
            var subscriptionType = TryGetInt32(root, "subscriptionType", "SubscriptionType");
            var hasValue = TryGetProperty(root, "value", "Value", out var valueElement);

            // Clone copies the element out of the document, which is disposed on return; a value
            // given as JSON null is kept as a JsonElement of kind Null, not as a C# null.
            return new WebSocketMessage<object?>
            {
                EventType = eventType,
                EventOwner = eventOwner,
                SubscriptionType = subscriptionType,
                Value = hasValue ? valueElement.Clone() : null
            };
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(MessageDeserializer),
                message: $"Failed to deserialize raw WebSocket message.",
                exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Attempts to deserialize a message payload.
    /// </summary>
    public bool TryDeserializeWebSocketMessage<T>(string json, out WebSocketMessage<T>? message)
    {
        // Returns false in exactly the cases where DeserializeWebSocketMessage returns null.
        message = DeserializeWebSocketMessage<T>(json);
        return message is not null;
    }

    /// <summary>
    /// Extracts only the event type field from the payload for lightweight routing.
    /// </summary>
    public EnWebSocketEventType? ExtractEventType(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Unlike the envelope methods, a missing or non-numeric eventType gives null here
            // instead of -1.
            var eventTypeValue = TryGetInt32(root, "eventType", "EventType");
            if (eventTypeValue.HasValue)
            {
                return (EnWebSocketEventType)eventTypeValue.Value;
            }

            return null;
        }
        catch (JsonException ex)
        {
            LogManager.Instance.Warning(
                category: nameof(MessageDeserializer),
                message: "Failed to extract WebSocket event type.",
                exception: ex);
            return null;
        }
    }

    private static bool TryGetProperty(JsonElement root, string lowerName, string upperName, out JsonElement value)
    {
        // The camelCase name is tried first, so it wins when both spellings are present; other
        // casings such as EVENTTYPE are not matched.
        if (root.TryGetProperty(lowerName, out value) || root.TryGetProperty(upperName, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    private static int? TryGetInt32(JsonElement root, string lowerName, string upperName)
    {
        if (TryGetProperty(root, lowerName, upperName, out var prop))
        {
            // A number with a fraction or outside the Int32 range fails TryGetInt32, and since it
            // is not a string the result is null; 7.5 gives null, for example.
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var intValue))
                return intValue;

            // The default integer style allows surrounding whitespace and a sign, so " -12 "
            // parses to -12.
            if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsedInt))
                return parsedInt;
        }

        return null;
    }

    private static long? TryGetInt64(JsonElement root, string lowerName, string upperName)
    {
        if (TryGetProperty(root, lowerName, upperName, out var prop))
        {
            // Same rules as TryGetInt32 but over the Int64 range, so eventOwner accepts values
            // beyond Int32.
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out var longValue))
                return longValue;

            if (prop.ValueKind == JsonValueKind.String && long.TryParse(prop.GetString(), out var parsedLong))
                return parsedLong;
        }

        return null;
    }
}
