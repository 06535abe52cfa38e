/*
 * Parses account messages that arrive as JSON strings and raises either AccountSummaryReceived or
 * AccountHistoryReceived. Each message may be wrapped in a Data/data property, and is read into an
 * envelope holding an event type, an owner and an unparsed JSON Value. HandleMessage tries the
 * summary path first and the history path only if the summary path declined, so a payload that
 * fits both is reported as a summary. Each path accepts a message either by its event type or,
 * failing that, by the property names present in Value. Summaries get FreeMargin and MarginLevel
 * filled in when they are missing, and every failure inside the try is logged rather than thrown.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;
using JsonSerializer = BriveTra.Infrastructure.Serialization.JsonSerializer;

namespace BriveTra.Infrastructure.WebSocket.Handlers
{
    /// <summary>
    /// Handles account-specific WebSocket messages
    /// </summary>
    public sealed class AccountWebSocketHandler
    {
        private readonly FileLogger _logger;
        private readonly JsonSerializer _serializer;

        /// <summary>
        /// Raised synchronously on the thread that called HandleMessage, after the derived margin
        /// fields have been set.
        /// </summary>
        public event EventHandler<AccountSummaryEventArgs>? AccountSummaryReceived;
        public event EventHandler<AccountHistoryEventArgs>? AccountHistoryReceived;

        public AccountWebSocketHandler()
        {
            _logger = LogManager.Instance.GetLogger(nameof(AccountWebSocketHandler));
            _serializer = JsonSerializer.Instance;
        }

        /// <summary>
        /// Handle account-related message
        /// </summary>
        public void HandleMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                // If neither the unwrapped data nor the raw message yields an envelope, the
                // message is dropped without the debug log below.
                if (!TryGetEnvelope(message, out var envelope))
                {
                    return;
                }

                // Order matters here: a false result from the summary path, including a matching
                // event type whose payload deserialized to null, falls through to the history
                // attempt.
                if (TryHandleAccountSummary(envelope))
                {
                    return;
                }

                if (TryHandleAccountHistory(envelope))
                {
                    return;
                }

                _logger.Debug($"Account message ignored. EventType={envelope.EventType}");
            }
            catch (Exception ex)
            {
                // Exceptions thrown by subscribers of the two events also end up here, because
                // both events are invoked inside this try.
                _logger.Error($"Error handling account message: {message}", ex);
            }
        }

        private bool TryHandleAccountSummary(AccountEventEnvelope envelope)
        {
            // A summary event type alone is enough, and so is a Value object carrying accountId,
            // balance and equity. With neither, the method returns false so that the history path
            // gets its turn.
            if (!IsAccountSummaryEvent(envelope.EventType) && !LooksLikeAccountSummary(envelope.Value))
            {
                return false;
            }

            var summary = DeserializePayload<AccountSummary>(envelope.Value);
            if (summary == null)
            {
                return false;
            }

            // FreeMargin is derived as equity minus used margin, with missing values taken as 0
            // and the result rounded to two decimals. For example, Equity 1500 and UsedMargin 400
            // give 1100.
            if (summary.FreeMargin == null)
            {
                summary.FreeMargin = Math.Round((summary.Equity ?? 0) - (summary.UsedMargin ?? 0), 2);
            }

            // MarginLevel is filled only when it is missing or zero and used margin is positive,
            // which keeps the divisor from being zero. Because the guard requires a non-null
            // UsedMargin, the ?? 1 fallback is not taken. For example, Equity 1500 and UsedMargin
            // 400 give 1500 / 400 * 100 = 375.
            if ((summary.MarginLevel == null || summary.MarginLevel == 0) && (summary.UsedMargin ?? 0) > 0)
            {
                summary.MarginLevel = Math.Round((summary.Equity ?? 0) / (summary.UsedMargin ?? 1) * 100, 2);
            }

            AccountSummaryReceived?.Invoke(this, new AccountSummaryEventArgs
            {
                Summary = summary,
                EventOwner = ResolveEventOwner(envelope.EventOwner),
                EventType = envelope.EventType
            });

            _logger.Debug($"Account summary received: AccountId={summary.AccountId}, Balance={summary.Balance}");
            return true;
        }

        private bool TryHandleAccountHistory(AccountEventEnvelope envelope)
        {
            // Either a history event type or a Value object carrying accountId, ticket, type and
            // amount admits the message. Otherwise the method returns false and HandleMessage logs
            // the message as ignored.
            if (!IsAccountHistoryEvent(envelope.EventType) && !LooksLikeAccountHistory(envelope.Value))
            {
                return false;
            }

            var history = DeserializePayload<AccountHistory>(envelope.Value);
            if (history == null)
            {
                return false;
            }

            AccountHistoryReceived?.Invoke(this, new AccountHistoryEventArgs
            {
                History = history,
                EventOwner = ResolveEventOwner(envelope.EventOwner),
                EventType = envelope.EventType
            });

            _logger.Debug($"Account history received: Ticket={history.Ticket}, Type={history.Type}, Amount={history.Amount}");
            return true;
        }

        /// <summary>
        /// Turns the element back into JSON text so that the shared serializer, with its own
        /// settings, performs the typed conversion.
        /// </summary>
        private T? DeserializePayload<T>(JsonElement payload)
        {
            var rawJson = payload.GetRawText();
            return _serializer.Deserialize<T>(rawJson);
        }

        private static bool IsAccountSummaryEvent(EnWebSocketEventType eventType)
        {
            return eventType == EnWebSocketEventType.AccountSummary ||
                   eventType == EnWebSocketEventType.AccountSummaryDelta;
        }

        private static bool IsAccountHistoryEvent(EnWebSocketEventType eventType)
        {
            return eventType == EnWebSocketEventType.AccountHistoryAdded ||
                   eventType == EnWebSocketEventType.AccountHistoryDoAndERR ||
                   eventType == EnWebSocketEventType.AccountHistoryUpdDelStatus;
        }

        /// <summary>
        /// Shape check used when the event type does not identify a summary.
        /// JsonElement.TryGetProperty is case-sensitive, so only the exact camelCase or PascalCase
        /// spellings are matched, and all three properties must be present.
        /// </summary>
        private static bool LooksLikeAccountSummary(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return HasProperty(value, "accountId", "AccountId")
                && HasProperty(value, "balance", "Balance")
                && HasProperty(value, "equity", "Equity");
        }

        private static bool LooksLikeAccountHistory(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return HasProperty(value, "accountId", "AccountId")
                && HasProperty(value, "ticket", "Ticket")
                && HasProperty(value, "type", "Type")
                && HasProperty(value, "amount", "Amount");
        }

        /// <summary>
        /// Matches the property if it appears in either of the two given spellings; any other
        /// casing counts as absent.
        /// </summary>
        private static bool HasProperty(JsonElement element, string lowerName, string upperName)
        {
            return element.TryGetProperty(lowerName, out _) || element.TryGetProperty(upperName, out _);
        }

        /// <summary>
        /// The envelope carries the owner unsigned. Values above long.MaxValue are mapped to null,
        /// the same as a missing owner, instead of wrapping to a negative number in the cast.
        /// </summary>
        private static long? ResolveEventOwner(ulong? eventOwner)
        {
            if (eventOwner == null || eventOwner.Value > long.MaxValue)
            {
                return null;
            }

            return (long)eventOwner.Value;
        }

        /// <summary>
        /// Tries the unwrapped Data payload first. The full message is tried afterwards only if
        /// unwrapping changed the text, so a plain envelope is not parsed twice.
        /// </summary>
        private bool TryGetEnvelope(string message, out AccountEventEnvelope envelope)
        {
            envelope = null!;

            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var dataPayload = ExtractDataPayloadOrFallback(message);
            if (TryDeserializeEnvelope(dataPayload, out envelope))
            {
                return true;
            }

            if (!string.Equals(dataPayload, message, StringComparison.Ordinal))
            {
                return TryDeserializeEnvelope(message, out envelope);
            }

            return false;
        }

        private bool TryDeserializeEnvelope(string message, out AccountEventEnvelope envelope)
        {
            envelope = null!;

            // Counts as success only when parsing succeeds and also produces a non-null object.
            if (_serializer.TryDeserialize<AccountEventEnvelope>(message, out var parsed) && parsed != null)
            {
                envelope = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the contents of the Data or data property, checking Data first. A string value
        /// is returned as its unescaped text, so JSON embedded in a string becomes parseable; for
        /// example {"data":"{\"Value\":{}}"} gives {"Value":{}}. Any other value kind is returned
        /// as raw JSON text. Input that is not JSON, has a non-object root or lacks the property is
        /// returned unchanged.
        /// </summary>
        private string ExtractDataPayloadOrFallback(string rawMessage)
        {
            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return rawMessage;
            }

            try
            {
                using var dataDoc = JsonDocument.Parse(rawMessage);
                var root = dataDoc.RootElement;

                if (root.ValueKind == JsonValueKind.Object &&
                    (root.TryGetProperty("Data", out var dataElement) || root.TryGetProperty("data", out dataElement)))
                {
                    if (dataElement.ValueKind == JsonValueKind.String)
                    {
                        var str = dataElement.GetString();
                        return str ?? rawMessage;
                    }

                    return dataElement.GetRawText();
                }
            }
            catch (JsonException)
            {
                // Message is probably not a data-wrapped payload.
            }

            return rawMessage;
        }

        /// <summary>
        /// Value stays an unparsed JsonElement so that each path can test its shape before
        /// committing to a typed deserialization.
        /// </summary>
        private sealed class AccountEventEnvelope
        {
            public EnWebSocketEventType EventType { get; set; }
            public ulong? EventOwner { get; set; }
            public int? SubscriptionType { get; set; }
            public JsonElement Value { get; set; }
        }
    }

    /// <summary>
    /// Event args for account summary event
    /// </summary>
    public sealed class AccountSummaryEventArgs : EventArgs
    {
        /// <summary>
        /// Always assigned by the handler before the event is raised, which is why it is
        /// initialized with null!.
        /// </summary>
        public AccountSummary Summary { get; set; } = null!;
        /// <summary>
        /// Null when the envelope had no owner or its value exceeded the range of long.
        /// </summary>
        public long? EventOwner { get; set; }
        public EnWebSocketEventType EventType { get; set; }
    }

    /// <summary>
    /// Event args for account history event
    /// </summary>
    public sealed class AccountHistoryEventArgs : EventArgs
    {
        public AccountHistory History { get; set; } = null!;
        public long? EventOwner { get; set; }
        public EnWebSocketEventType EventType { get; set; }
    }
}
