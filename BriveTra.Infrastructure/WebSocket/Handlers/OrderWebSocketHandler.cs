/*
 * Turns raw order messages from the WebSocket into typed events for market, pending and SL/TP
 * orders. HandleMessage first unwraps an optional Data field, reads an envelope whose Value is
 * kept as raw JSON, then switches on its event type to a handler for that kind and action. New and
 * update handlers deserialize Value into the full order type, while delete handlers only pull an
 * order id out of Value, which may be a number, a numeric string or an object wrapping one. Each
 * handler raises its event with the owner id narrowed from ulong to long, then writes a debug log
 * line.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;
using JsonSerializer = BriveTra.Infrastructure.Serialization.JsonSerializer;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// WebSocket handler for processing order-related messages.
/// Handles conversion of raw WebSocket messages to order entities.
/// </summary>
public sealed class OrderWebSocketHandler
{
    /// <summary>
    /// Shape the serializer fills from the message body. Value stays as untyped JSON because what
    /// it holds depends on EventType: a whole order for new and update events, only an id for
    /// delete and close events.
    /// </summary>
    private sealed class OrderEventEnvelope
    {
        public EnWebSocketEventType EventType { get; set; }
        /// <summary>
        /// Read as unsigned here and narrowed by ResolveEventOwner before it reaches the event
        /// args, whose EventOwner is a long.
        /// </summary>
        public ulong? EventOwner { get; set; }
        public int? SubscriptionType { get; set; }
        public JsonElement Value { get; set; }
    }

    private readonly FileLogger _logger;
    /// <summary>
    /// Shared singleton instance, used both to read the envelope and to map the order payloads.
    /// </summary>
    private readonly JsonSerializer _serializer;

    /// <summary>Event raised when market order event is received</summary>
    public event EventHandler<MarketOrderEventArgs>? MarketOrderReceived;
    /// <summary>Event raised when pending order event is received</summary>
    public event EventHandler<PendingOrderEventArgs>? PendingOrderReceived;
    /// <summary>Event raised when SLTP order event is received</summary>
    public event EventHandler<SLTPOrderEventArgs>? SLTPOrderReceived;

    /// <summary>
    /// Initializes a new instance of OrderWebSocketHandler
    /// </summary>
    public OrderWebSocketHandler()
    {
        _logger = LogManager.Instance.GetLogger(nameof(OrderWebSocketHandler));
        _serializer = JsonSerializer.Instance;
    }

    /// <summary>
    /// Handles incoming order WebSocket message
    /// </summary>
    /// <param name="message">Raw WebSocket message</param>
    public void HandleMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The try also covers the event invocations made by the handlers, so an exception thrown
        // by a subscriber is logged here and is not passed back to the caller.
        try
        {
            // Messages that yield no envelope are dropped without an error log; text that is not
            // JSON only leaves a debug line from ExtractDataPayloadOrFallback.
            if (!TryGetEnvelope(message, out var envelope))
            {
                return;
            }

            // Event types not listed here fall through the switch and are ignored without any log.
            switch (envelope.EventType)
            {
                case EnWebSocketEventType.MarketOrderNew:
                    HandleNewMarketOrder(envelope);
                    break;
                case EnWebSocketEventType.MarketOrderUpdate:
                    HandleUpdateMarketOrder(envelope);
                    break;
                // Delete and close share one path and both surface as OrderEventType.Delete, so
                // subscribers cannot tell them apart from the args.
                case EnWebSocketEventType.MarketOrderDelete:
                case EnWebSocketEventType.MarketOrderClose:
                    HandleDeleteMarketOrder(envelope);
                    break;
                case EnWebSocketEventType.PendingOrderNew:
                    HandleNewPendingOrder(envelope);
                    break;
                case EnWebSocketEventType.PendingOrderUpdate:
                    HandleUpdatePendingOrder(envelope);
                    break;
                case EnWebSocketEventType.PendingOrderDelete:
                    HandleDeletePendingOrder(envelope);
                    break;
                case EnWebSocketEventType.SlTpOrderNew:
                    HandleNewSLTPOrder(envelope);
                    break;
                case EnWebSocketEventType.SlTpOrderUpdate:
                    HandleUpdateSLTPOrder(envelope);
                    break;
                case EnWebSocketEventType.SlTpOrderDelete:
                    HandleDeleteSLTPOrder(envelope);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Error handling order message: {message}", ex);
        }
    }

    private void HandleNewMarketOrder(OrderEventEnvelope envelope)
    {
        // If the serializer returns null, the event is not raised and nothing is logged; an
        // exception from it is caught by HandleMessage.
        var order = DeserializeOrder<MarketOrder>(envelope.Value);
        if (order == null)
            return;

        // Subscribers run synchronously before the debug line below, so if one throws, that line
        // is skipped and HandleMessage logs the error instead.
        MarketOrderReceived?.Invoke(this, new MarketOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.New,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"New market order received: ID={order.Id}");
    }

    private void HandleUpdateMarketOrder(OrderEventEnvelope envelope)
    {
        // Same flow as a new market order; only the event type in the args differs.
        var order = DeserializeOrder<MarketOrder>(envelope.Value);
        if (order == null)
            return;

        MarketOrderReceived?.Invoke(this, new MarketOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.Update,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"Market order updated: ID={order.Id}");
    }

    private void HandleDeleteMarketOrder(OrderWebSocketHandler.OrderEventEnvelope envelope)
    {
        // Delete events carry only an id; when Value cannot be read as one, the event is dropped
        // without logging.
        if (!TryGetOrderId(envelope.Value, out var orderId))
        {
            return;
        }

        // Order is null for deletes, so subscribers identify the order through OrderId alone; new
        // and update events leave OrderId unset.
        MarketOrderReceived?.Invoke(this, new MarketOrderEventArgs
        {
            Order = null,
            EventType = OrderEventType.Delete,
            EventOwner = ResolveEventOwner(envelope.EventOwner),
            OrderId = orderId
        });

        _logger.Debug($"Market order deleted: ID={orderId}");
    }

    private void HandleNewPendingOrder(OrderEventEnvelope envelope)
    {
        // Same new-order flow as for market orders, mapped onto PendingOrder and raised through
        // PendingOrderReceived.
        var order = DeserializeOrder<PendingOrder>(envelope.Value);
        if (order == null)
            return;

        PendingOrderReceived?.Invoke(this, new PendingOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.New,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"New pending order received: ID={order.Id}");
    }

    private void HandleUpdatePendingOrder(OrderEventEnvelope envelope)
    {
        var order = DeserializeOrder<PendingOrder>(envelope.Value);
        if (order == null)
            return;

        PendingOrderReceived?.Invoke(this, new PendingOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.Update,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"Pending order updated: ID={order.Id}");
    }

    private void HandleDeletePendingOrder(OrderEventEnvelope envelope)
    {
        // Same id extraction as for market order deletes; an unreadable id drops the event.
        if (!TryGetOrderId(envelope.Value, out var orderId))
        {
            return;
        }

        PendingOrderReceived?.Invoke(this, new PendingOrderEventArgs
        {
            Order = null,
            EventType = OrderEventType.Delete,
            EventOwner = ResolveEventOwner(envelope.EventOwner),
            OrderId = orderId
        });

        _logger.Debug($"Pending order deleted: ID={orderId}");
    }

    private void HandleNewSLTPOrder(OrderEventEnvelope envelope)
    {
        // Same new-order flow, mapped onto SLTPOrder and raised through SLTPOrderReceived.
        var order = DeserializeOrder<SLTPOrder>(envelope.Value);
        if (order == null)
            return;

        SLTPOrderReceived?.Invoke(this, new SLTPOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.New,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"New SL/TP order received: ID={order.Id}");
    }

    private void HandleUpdateSLTPOrder(OrderEventEnvelope envelope)
    {
        var order = DeserializeOrder<SLTPOrder>(envelope.Value);
        if (order == null)
            return;

        SLTPOrderReceived?.Invoke(this, new SLTPOrderEventArgs
        {
            Order = order,
            EventType = OrderEventType.Update,
            EventOwner = ResolveEventOwner(envelope.EventOwner)
        });

        _logger.Debug($"SL/TP order updated: ID={order.Id}");
    }

    private void HandleDeleteSLTPOrder(OrderEventEnvelope envelope)
    {
        // Same id extraction as the other delete paths; an unreadable id drops the event.
        if (!TryGetOrderId(envelope.Value, out var orderId))
        {
            return;
        }

        SLTPOrderReceived?.Invoke(this, new SLTPOrderEventArgs
        {
            Order = null,
            EventType = OrderEventType.Delete,
            EventOwner = ResolveEventOwner(envelope.EventOwner),
            OrderId = orderId
        });

        _logger.Debug($"SL/TP order deleted: ID={orderId}");
    }

    /// <summary>
    /// Turns the JsonElement back into JSON text so the shared string-based serializer can map it
    /// onto the requested order type.
    /// </summary>
    private T? DeserializeOrder<T>(JsonElement value)
    {
        var payload = value.GetRawText();
        return _serializer.Deserialize<T>(payload);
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
    /// Tries the Data payload first and falls back to the whole message. For a message whose Data
    /// is a string holding the envelope, that inner text is parsed; if it fails, the outer text is
    /// tried once more, but only when extraction changed the text, so a message without Data is not
    /// deserialized twice.
    /// </summary>
    private bool TryGetEnvelope(string message, out OrderEventEnvelope envelope)
    {
        // Assigned up front because an out parameter must be set on every return path; callers
        // only use it after a true result.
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

    private bool TryDeserializeEnvelope(string message, out OrderEventEnvelope envelope)
    {
        envelope = null!;

        // A null result counts as failure too, so a true return always comes with a non-null
        // envelope.
        if (_serializer.TryDeserialize<OrderEventEnvelope>(message, out var value) && value != null)
        {
            envelope = value;
            return true;
        }

        return false;
    }

    private bool TryGetOrderId(JsonElement value, out TicketId orderId)
    {
        // Set first so the out value is defined on every path that returns false.
        orderId = new TicketId(0);

        switch (value.ValueKind)
        {
            // A JSON number such as 123 gives TicketId(123); a negative number fails the unsigned
            // read.
            case JsonValueKind.Number:
                if (value.TryGetUInt64(out var orderIdUInt64))
                {
                    orderId = new TicketId(orderIdUInt64);
                    return true;
                }

                if (value.TryGetUInt64(out var orderIdUInt64AsUInt64) && orderIdUInt64AsUInt64 >= 0)
                {
                    orderId = new TicketId(orderIdUInt64AsUInt64);
                    return true;
                }

                break;
            // Numeric strings are accepted: "123" gives 123, while "abc" or "-1" returns false.
            case JsonValueKind.String:
                if (ulong.TryParse(value.GetString(), out var id))
                {
                    orderId = new TicketId(id);
                    return true;
                }

                return false;
            // Wrapped ids such as {"value":7} or {"Value":"7"} are unwrapped by recursion, with
            // the lower-case name checked first; any other object, and kinds like null or arrays,
            // return false.
            case JsonValueKind.Object:
                if (value.TryGetProperty("value", out var nestedValue)
                    || value.TryGetProperty("Value", out nestedValue))
                {
                    return TryGetOrderId(nestedValue, out orderId);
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
                // falling back to the raw message; any other kind, such as an object, is returned
                // as its JSON text.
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
            _logger.Debug($"Failed to extract Data payload for order message: {rawMessage}. Error: {ex.Message}");
        }

        return rawMessage;
    }
}

/// <summary>
/// Event arguments for market order events
/// </summary>
public sealed class MarketOrderEventArgs : EventArgs
{
    /// <summary> Received Market Order </summary>
    public MarketOrder? Order { get; set; }

    /// <summary> Received Market Order event type </summary>
    public OrderEventType EventType { get; set; }

    /// <summary> Received Market Order event owner </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Order ID (used for delete operations)
    /// </summary>
    public TicketId OrderId { get; set; }
}

/// <summary>
/// Event arguments for pending order events
/// </summary>
public sealed class PendingOrderEventArgs : EventArgs
{
    /// <summary> Received Pending Order </summary>
    public PendingOrder? Order { get; set; }

    /// <summary> Received Pending Order event type </summary>
    public OrderEventType EventType { get; set; }

    /// <summary> Received Pending Order event owner </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Order ID (used for delete operations)
    /// </summary>
    public TicketId OrderId { get; set; }
}

/// <summary>
/// Event arguments for SL/TP order events
/// </summary>
public sealed class SLTPOrderEventArgs : EventArgs
{
    /// <summary> Received SL/TP Order </summary>
    public SLTPOrder? Order { get; set; }

    /// <summary> Received SL/TP Order event type </summary>
    public OrderEventType EventType { get; set; }

    /// <summary> Received SL/TP Order event owner </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Order ID (used for delete operations)
    /// </summary>
    public TicketId OrderId { get; set; }
}
