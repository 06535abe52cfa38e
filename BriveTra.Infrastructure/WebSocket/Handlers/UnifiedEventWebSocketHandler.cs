/*
 * Takes raw JSON event messages, reads a numeric or named event type from them and passes the
 * unchanged message string to one of five injected handlers. HandleMessage calls ExtractEventType,
 * which looks for EventType or eventType first in a Data/data payload and then on the outer
 * envelope; RouteToHandler then picks the handler. Before its switch, two structural checks send
 * trade-transaction and account-history events to the account handler when their payload carries
 * certain account fields. Every lookup parses the message text again, so nothing is kept between
 * messages except the logger and the handler references.
 */
using System;
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.WebSocket.Handlers
{
    /// <summary>
    /// Unified handler that routes event messages to appropriate specialized handlers based on EventType.
    /// </summary>
    public sealed class UnifiedEventWebSocketHandler
    {
        /// <summary>
        /// Created in the constructor from LogManager rather than injected; every routing failure
        /// and every unrecognised message is reported here.
        /// </summary>
        private readonly FileLogger _logger;
        private readonly PositionWebSocketHandler _positionHandler;
        private readonly OrderWebSocketHandler _orderHandler;
        private readonly AlertWebSocketHandler _alertHandler;
        private readonly MailWebSocketHandler _mailHandler;
        private readonly AccountWebSocketHandler _accountHandler;

        /// <summary>
        /// Each handler must be non-null, so RouteToHandler never has to check before forwarding.
        /// </summary>
        public UnifiedEventWebSocketHandler(
            PositionWebSocketHandler positionHandler,
            OrderWebSocketHandler orderHandler,
            AlertWebSocketHandler alertHandler,
            MailWebSocketHandler mailHandler,
            AccountWebSocketHandler accountHandler)
        {
            _logger = LogManager.Instance.GetLogger(nameof(UnifiedEventWebSocketHandler));
            _positionHandler = positionHandler ?? throw new ArgumentNullException(nameof(positionHandler));
            _orderHandler = orderHandler ?? throw new ArgumentNullException(nameof(orderHandler));
            _alertHandler = alertHandler ?? throw new ArgumentNullException(nameof(alertHandler));
            _mailHandler = mailHandler ?? throw new ArgumentNullException(nameof(mailHandler));
            _accountHandler = accountHandler ?? throw new ArgumentNullException(nameof(accountHandler));
        }

        /// <summary>
        /// Routes the message to the appropriate handler based on EventType.
        /// </summary>
        public void HandleMessage(string message)
        {
            // Null, empty or whitespace-only messages are dropped without logging.
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Any exception thrown by a specialised handler is caught and logged together with the
            // full message, so one bad message does not reach the caller.
            try
            {
                var eventType = ExtractEventType(message);
                
                if (eventType == null)
                {
                    _logger.Debug($"Unable to extract event type from message: {message}");
                    return;
                }

                // The original message string is forwarded unchanged, including any Data wrapper,
                // so each specialised handler must unwrap the payload itself.
                RouteToHandler(eventType.Value, message);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error handling unified event message: {message}", ex);
            }
        }

        /// <summary>
        /// The two structural checks run before the switch because EVENT_TYPE_TRADE_TRANSACTION
        /// also appears in the order case; a trade transaction without accountId, balance and
        /// equity falls through to the order handler.
        /// </summary>
        private void RouteToHandler(EnWebSocketEventType eventType, string message)
        {
            // Trade transaction events may carry an account summary instead of order data
            if (eventType == EnWebSocketEventType.EVENT_TYPE_TRADE_TRANSACTION && LooksLikeAccountSummary(message))
            {
                _accountHandler.HandleMessage(message);
                return;
            }

            // Account history events are only handled when they have the history structure
            if (eventType == EnWebSocketEventType.EVENT_TYPE_ACCOUNT_HISTORY && LooksLikeAccountHistory(message))
            {
                // An EVENT_TYPE_ACCOUNT_HISTORY message that fails this check reaches the switch,
                // which has no case for that value, so it is only logged as unhandled.
                _accountHandler.HandleMessage(message);
                return;
            }

            // Normal routing for other event types
            switch (eventType)
            {
                // Position events -> PositionWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_POSITION:
                case EnWebSocketEventType.EVENT_TYPE_MAIL_OPEN_GROUP:
                case EnWebSocketEventType.EVENT_TYPE_MAIL_CLOSE_GROUP:
                    _positionHandler.HandleMessage(message);
                    break;

                // Order events -> OrderWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_ORDER:
                case EnWebSocketEventType.EVENT_TYPE_ACCEPTED:
                case EnWebSocketEventType.EVENT_TYPE_PROCESSING:
                case EnWebSocketEventType.EVENT_TYPE_REQUEST:
                case EnWebSocketEventType.EVENT_TYPE_RESPONSE:
                case EnWebSocketEventType.EVENT_TYPE_TRADE:
                // Only trade transactions that did not match LooksLikeAccountSummary reach this
                // case.
                case EnWebSocketEventType.EVENT_TYPE_TRADE_TRANSACTION:
                case EnWebSocketEventType.EVENT_TYPE_SYMBOL:
                case EnWebSocketEventType.EVENT_TYPE_MODIFY_ALL_POSITION_SLTP:
                case EnWebSocketEventType.EVENT_TYPE_CLOSE_ALL_POSITION:
                    _orderHandler.HandleMessage(message);
                    break;

                // Alert events -> AlertWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_ALERT_ADD:
                case EnWebSocketEventType.EVENT_TYPE_ALERT_DELETE:
                case EnWebSocketEventType.EVENT_TYPE_ALERT_TRIGGERED:
                    _alertHandler.HandleMessage(message);
                    break;

                // Mail events -> MailWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_OPEN:
                case EnWebSocketEventType.EVENT_TYPE_WEBSOCKET_EVENT_MAIL_GROUP_CLOSE:
                    _mailHandler.HandleMessage(message);
                    break;

                // Account events -> AccountWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_ACCOUNT:
                // This is a different enum member from EVENT_TYPE_ACCOUNT_HISTORY and is forwarded
                // without any structural check.
                case EnWebSocketEventType.EVENT_TYPE_WEBSOCKET_EVENT_ACCOUNT_HISTORY:
                    _accountHandler.HandleMessage(message);
                    break;

                // Flat position events -> PositionWebSocketHandler
                case EnWebSocketEventType.EVENT_TYPE_FLAT_POSITION:
                    _positionHandler.HandleMessage(message);
                    break;

                // This covers EVENT_TYPE_UNDEFINED and any integer cast from JSON that matches no
                // case, for example an EventType of 9999.
                default:
                    _logger.Debug($"Unhandled event type: {eventType}");
                    break;
            }
        }

        private EnWebSocketEventType? ExtractEventType(string message)
        {
            // The payload is checked first and the envelope second. With
            // {"EventType":3,"Data":"{}"}, the payload "{}" has no type, so the envelope's 3 is
            // used.
            try
            {
                // Some endpoints may wrap payload in a string field named Data/data.
                var dataJson = ExtractDataPayloadOrFallback(message);

                // First try to get numeric EventType from JSON
                if (TryExtractEventTypeFromJson(dataJson, out var eventType))
                {
                    return eventType;
                }

                // Also check the original envelope as a fallback
                if (!string.Equals(dataJson, message, StringComparison.Ordinal) &&
                    TryExtractEventTypeFromJson(message, out eventType))
                {
                    return eventType;
                }

                return null;
            }
            catch (Exception ex)
            {
                // A FormatException from GetInt32 ends up here, for example with EventType 1.5 or
                // 3000000000, because TryExtractEventTypeFromJson only catches JsonException.
                _logger.Debug($"Failed to extract event type: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The number is cast without checking that it is defined in the enum. A string value goes
        /// through case-sensitive Enum.TryParse, which accepts member names and numeric strings
        /// such as "7".
        /// </summary>
        private bool TryExtractEventTypeFromJson(string json, out EnWebSocketEventType eventType)
        {
            eventType = EnWebSocketEventType.EVENT_TYPE_UNDEFINED;
            
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Try both "EventType" (exact) and "eventType" (camelCase)
                    if (doc.RootElement.TryGetProperty("EventType", out var eventTypeProp) ||
                        doc.RootElement.TryGetProperty("eventType", out eventTypeProp))
                    {
                        // If it's a number, convert directly
                        if (eventTypeProp.ValueKind == JsonValueKind.Number)
                        {
                            var numValue = eventTypeProp.GetInt32();
                            eventType = (EnWebSocketEventType)numValue;
                            return true;
                        }
                        // Also try as string for enum parsing
                        else if (eventTypeProp.ValueKind == JsonValueKind.String)
                        {
                            // When parsing fails, eventType is left at its default and the method
                            // returns false.
                            if (Enum.TryParse(eventTypeProp.GetString(), out eventType))
                                return true;
                        }
                    }
                }

                return false;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// If Data holds a string, the text inside it is returned so it can be parsed again as
        /// JSON. Any other Data value is returned as raw JSON text, so a null Data gives "null".
        /// Messages that do not parse, are not objects, or have no Data property are returned
        /// unchanged.
        /// </summary>
        private string ExtractDataPayloadOrFallback(string rawMessage)
        {
            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return rawMessage;
            }

            try
            {
                using var doc = JsonDocument.Parse(rawMessage);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("Data", out var dataProp) ||
                        doc.RootElement.TryGetProperty("data", out dataProp))
                    {
                        if (dataProp.ValueKind == JsonValueKind.String)
                        {
                            // Example: {"Data":"{\"EventType\":2}"} returns {"EventType":2}.
                            return dataProp.GetString() ?? rawMessage;
                        }

                        return dataProp.GetRawText();
                    }
                }
            }
            catch (JsonException)
            {
                // Not a JSON object payload, keep original message.
            }

            return rawMessage;
        }

        /// <summary>
        /// Checks if the message looks like an account summary based on structure.
        /// </summary>
        private bool LooksLikeAccountSummary(string message)
        {
            // The summary test needs all three fields, each in camelCase or PascalCase; their
            // values are not examined.
            if (TryGetPayloadObject(message, out var payload))
            {
                return (payload.TryGetProperty("accountId", out _) || payload.TryGetProperty("AccountId", out _)) &&
                       (payload.TryGetProperty("balance", out _) || payload.TryGetProperty("Balance", out _)) &&
                       (payload.TryGetProperty("equity", out _) || payload.TryGetProperty("Equity", out _));
            }

            return false;
        }

        /// <summary>
        /// Checks if the message looks like account history based on structure.
        /// </summary>
        private bool LooksLikeAccountHistory(string message)
        {
            // Four fields are required here, again matched by presence only and in either casing.
            if (TryGetPayloadObject(message, out var payload))
            {
                return (payload.TryGetProperty("accountId", out _) || payload.TryGetProperty("AccountId", out _)) &&
                       (payload.TryGetProperty("ticket", out _) || payload.TryGetProperty("Ticket", out _)) &&
                       (payload.TryGetProperty("type", out _) || payload.TryGetProperty("Type", out _)) &&
                       (payload.TryGetProperty("amount", out _) || payload.TryGetProperty("Amount", out _));
            }

            return false;
        }

        /// <summary>
        /// The payload is the value or Value object inside the extracted payload when there is one,
        /// otherwise the extracted object itself. Example: a Data string holding
        /// {"value":{"accountId":1}} yields {"accountId":1}.
        /// </summary>
        private bool TryGetPayloadObject(string rawMessage, out JsonElement payload)
        {
            payload = default;
            var extracted = ExtractDataPayloadOrFallback(rawMessage);

            try
            {
                using var doc = JsonDocument.Parse(extracted);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Clone is required because the document is disposed when the using scope
                    // ends; an uncloned element would point into released memory. The payload is
                    // the envelope's value when it holds an object.
                    payload = (doc.RootElement.TryGetProperty("value", out var value) || doc.RootElement.TryGetProperty("Value", out value))
                              && value.ValueKind == JsonValueKind.Object
                        ? value.Clone()
                        : doc.RootElement.Clone();
                    return true;
                }
            }
            catch (JsonException)
            {
                // keep fallback
            }

            // The second attempt only runs when a Data payload was pulled out but is not an
            // object, for example a number. In that case the whole envelope is used.
            if (!string.Equals(extracted, rawMessage, StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(rawMessage);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Unlike the first attempt, this one does not look for a value property.
                        payload = doc.RootElement.Clone();
                        return true;
                    }
                }
                catch (JsonException)
                {
                    // no-op
                }
            }

            return false;
        }
    }
}
