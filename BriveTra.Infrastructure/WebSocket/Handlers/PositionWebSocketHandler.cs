/*
 * Turns raw position messages from the WebSocket into PositionReceived events. HandleMessage
 * unwraps an optional Data field, reads an envelope whose Value is left as raw JSON, and switches
 * on its event type. New and update events deserialize Value into a Position and stamp it with the
 * local UTC receive time, new ones also being set to Active, while close and delete events only
 * extract a position id. The owner id is narrowed to long before being passed on.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;
using JsonSerializer = BriveTra.Infrastructure.Serialization.JsonSerializer;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// WebSocket handler for processing position-related messages.
/// Handles conversion of raw WebSocket messages to Position entities.
/// </summary>
public sealed class PositionWebSocketHandler
{
    private readonly FileLogger _logger;
    private readonly JsonSerializer _serializer;

    /// <summary>
    /// Event raised when a position event is received
    /// </summary>
    public event EventHandler<PositionEventArgs>? PositionReceived;

    /// <summary>
    /// Initializes a new instance of PositionWebSocketHandler
    /// </summary>
    public PositionWebSocketHandler()
    {
        _logger = LogManager.Instance.GetLogger(nameof(PositionWebSocketHandler));
        _serializer = JsonSerializer.Instance;
    }

    /// <summary>
    /// Handles incoming position WebSocket message
    /// </summary>
    /// <param name="message">Raw WebSocket message</param>
    public void HandleMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The try also covers the event invocation inside the handlers, so an exception thrown by
        // a subscriber is logged here and not passed back to the caller.
        try
        {
            if (!TryGetEnvelope(message, out var envelope))
            {
                return;
            }

            // Event types not listed here fall through the switch and are ignored without any log.
            switch (envelope.EventType)
            {
                case EnEventType.NewPosition:
                    HandleNewPosition(envelope);
                    break;
                case EnEventType.UpdatePosition:
                    HandleUpdatePosition(envelope);
                    break;
                // Close and delete share one path and both surface as PositionEventType.Close, so
                // subscribers cannot tell them apart from the args.
                case EnEventType.ClosePosition:
                case EnEventType.DeletePosition:
                    HandleClosePosition(envelope);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Error handling position message: {message}", ex);
        }
    }

    private void HandleNewPosition(PositionEventEnvelope envelope)
    {
        var position = DeserializePosition(envelope.Value);
        if (position == null)
            return;
        
        // Status is forced to Active and LastUpdateTime set to the local UTC receive time,
        // overwriting whatever the payload held for either field.
        position.Status = EnPositionStatus.Active;
        position.LastUpdateTime = DateTime.UtcNow;

        PositionReceived?.Invoke(this, new PositionEventArgs
        {
            Position = position,
            EventType = PositionEventType.New,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"New position received: ID={position.Id}, Symbol={position.SymbolName}");
    }

    private void HandleUpdatePosition(PositionEventEnvelope envelope)
    {
        var position = DeserializePosition(envelope.Value);
        if (position == null)
            return;
        
        // Updates only refresh the timestamp; Status keeps the deserialized value.
        position.LastUpdateTime = DateTime.UtcNow;

        PositionReceived?.Invoke(this, new PositionEventArgs
        {
            Position = position,
            EventType = PositionEventType.Update,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"Position updated: ID={position.Id}, Symbol={position.SymbolName}");
    }

    private void HandleClosePosition(PositionEventEnvelope envelope)
    {
        // Close events carry only an id; when Value cannot be read as one, the event is dropped
        // without logging.
        if (!TryGetPositionId(envelope.Value, out var positionId))
        {
            return;
        }

        // Position is null here, so subscribers identify the position through PositionId alone;
        // new and update events leave PositionId unset.
        PositionReceived?.Invoke(this, new PositionEventArgs
        {
            Position = null,
            EventType = PositionEventType.Close,
            EventOwner = ResolveEventOwner(envelope.EventOwner),
            PositionId = positionId
        });

        _logger.Debug($"Position closed: ID={positionId}");
    }

    private Position? DeserializePosition(JsonElement value)
    {
        var payload = value.GetRawText();
        return _serializer.Deserialize<Position>(payload);
    }

    /// <summary>
    /// Narrows the owner id to long. A missing owner and any value above long.MaxValue both become
    /// null: 42 gives 42, while 9223372036854775808 gives null.
    /// </summary>
    private static long? ResolveEventOwner(ulong? eventOwner)
    {
        if (!eventOwner.HasValue)
        {
            return null;
        }

        if (eventOwner.Value > long.MaxValue)
        {
            return null;
        }

        return (long)eventOwner.Value;
    }

    /// <summary>
    /// Tries the Data payload first, then the whole message, but only when extraction changed the
    /// text, so a message without Data is not deserialized twice.
    /// </summary>
    private bool TryGetEnvelope(string message, out PositionEventEnvelope envelope)
    {
        envelope = null!;

        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var payloadMessage = ExtractDataPayloadOrFallback(message);

        if (TryDeserializeEnvelope(payloadMessage, out envelope))
        {
            return true;
        }

        return !string.Equals(payloadMessage, message, StringComparison.Ordinal)
               && TryDeserializeEnvelope(message, out envelope);
    }

    private bool TryDeserializeEnvelope(string message, out PositionEventEnvelope envelope)
    {
        envelope = null!;

        // A null result counts as failure too, so a true return always comes with a non-null
        // envelope.
        if (_serializer.TryDeserialize<PositionEventEnvelope>(message, out var value) && value != null)
        {
            envelope = value;
            return true;
        }

        return false;
    }

    private bool TryGetPositionId(JsonElement value, out TicketId positionId)
    {
        positionId = new TicketId(0);

        switch (value.ValueKind)
        {
            // The unsigned read is tried first, then a signed read that accepts only non-negative
            // values; -5 fails both and returns false.
            case JsonValueKind.Number:
                if (value.TryGetUInt64(out var positionIdUInt64))
                {
                    positionId = new TicketId(positionIdUInt64);
                    return true;
                }

                if (value.TryGetInt64(out var positionIdInt64) && positionIdInt64 >= 0)
                {
                    positionId = new TicketId((ulong)positionIdInt64);
                    return true;
                }

                break;
            // Numeric strings are accepted: "123" gives 123, while "abc" or "-1" returns false.
            case JsonValueKind.String:
                if (ulong.TryParse(value.GetString(), out var id))
                {
                    positionId = new TicketId(id);
                    return true;
                }

                return false;
            // Wrapped ids such as {"value":7} or {"Value":"7"} are unwrapped by recursion, with
            // the lower-case name checked first; any other object returns false.
            case JsonValueKind.Object:
                if (value.TryGetProperty("value", out var nestedValue)
                    || value.TryGetProperty("Value", out nestedValue))
                {
                    return TryGetPositionId(nestedValue, out positionId);
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Returns the content of a top-level Data or data property when the message is a JSON object
    /// that has one, otherwise the input unchanged.
    /// </summary>
    private string ExtractDataPayloadOrFallback(string rawMessage)
    {
        if (string.IsNullOrWhiteSpace(rawMessage))
        {
            return rawMessage;
        }

        // A bare GUID string is returned as is, without attempting a JSON parse.
        if (Guid.TryParse(rawMessage, out _))
        {
            return rawMessage;
        }

        try
        {
            using var doc = JsonDocument.Parse(rawMessage);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                // A string Data holds JSON as text and is returned unescaped, with a null string
                // falling back to the raw message; any other kind is returned as its JSON text.
                if (root.TryGetProperty("Data", out var data) || root.TryGetProperty("data", out data))
                {
                    return data.ValueKind == JsonValueKind.String
                        ? data.GetString() ?? rawMessage
                        : data.GetRawText();
                }
            }
        }
        catch (JsonException ex)
        {
            // Text that is not valid JSON is only logged at debug level; the raw message is still
            // returned and tried as an envelope.
            _logger.Debug($"Failed to extract Data payload for position message: {rawMessage}. Error: {ex.Message}");
        }

        return rawMessage;
    }
}

/// <summary>
/// Event arguments for position events
/// </summary>
public sealed class PositionEventArgs : EventArgs
{
    /// <summary>
    /// The position entity
    /// </summary>
    public Position? Position { get; set; }

    /// <summary>
    /// Type of event that occurred
    /// </summary>
    public PositionEventType EventType { get; set; }

    /// <summary>
    /// Event owner/subscription ID
    /// </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Position ID (used for close operations)
    /// </summary>
    public TicketId PositionId { get; set; }
}
