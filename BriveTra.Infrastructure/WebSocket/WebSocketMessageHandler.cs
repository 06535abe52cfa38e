/*
 * Routes raw message strings to callbacks registered per event type. HandleMessage asks the shared
 * MessageDeserializer for the event type, then calls every handler registered for that type in
 * registration order. A single lock guards the dictionary of handler lists. HandleMessage copies
 * the list to an array inside the lock and calls the handlers outside it, so a handler that
 * changes registrations does not alter the current pass. An exception from one handler is logged
 * and does not stop the rest.
 */
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;
using BriveTra.Core.Enums;

namespace BriveTra.Infrastructure.WebSocket
{
    /// <summary>
	/// Handles incoming WebSocket messages and routes to appropriate handlers
	/// </summary>
	public sealed class WebSocketMessageHandler
    {
        /// <summary>
        /// Holds one list per event type. The same delegate can appear more than once, and it is
        /// then called once per registration.
        /// </summary>
        private readonly Dictionary<EnWebSocketEventType, List<Action<string>>> _handlers;
        private readonly object _handlersLock;
        private readonly FileLogger _logger;
        private readonly MessageDeserializer _deserializer;

        public WebSocketMessageHandler()
        {
            _handlers = new Dictionary<EnWebSocketEventType, List<Action<string>>>();
            _handlersLock = new object();
            _logger = LogManager.Instance.GetLogger(nameof(WebSocketMessageHandler));
            _deserializer = MessageDeserializer.Instance;
        }

        /// <summary>
        /// Register a handler for a specific event type
        /// </summary>
        public void RegisterHandler(EnWebSocketEventType eventType, Action<string> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (_handlersLock)
            {
                if (!_handlers.ContainsKey(eventType))
                {
                    _handlers[eventType] = new List<Action<string>>();
                }

                // Duplicates are not checked, so registering the same delegate twice makes it run
                // twice for each message.
                _handlers[eventType].Add(handler);
            }

            _logger.Debug($"Handler registered for event type: {eventType}");
        }

        /// <summary>
        /// Unregister a handler for a specific event type
        /// </summary>
        public void UnregisterHandler(EnWebSocketEventType eventType, Action<string> handler)
        {
            if (handler == null)
                return;

            lock (_handlersLock)
            {
                if (!_handlers.ContainsKey(eventType))
                    return;

                // List.Remove drops only the first matching delegate. An emptied list stays in the
                // dictionary, so later messages of that type find an empty array and skip the No
                // handlers log. The log below is written even when nothing was removed.
                _handlers[eventType].Remove(handler);
            }

            _logger.Debug($"Handler unregistered for event type: {eventType}");
        }

        /// <summary>
        /// Handle incoming WebSocket message
        /// </summary>
        public void HandleMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            try
            {
                // A null result means the type could not be determined. The full message is then
                // logged as a warning and no handler runs.
                var eventType = _deserializer.ExtractEventType(message);
                if (eventType == null)
                {
                    _logger.Warning($"Could not extract event type from message: {message}");
                    return;
                }

                Action<string>[]? handlers = null;

                lock (_handlersLock)
                {
                    if (_handlers.TryGetValue(eventType.Value, out var handlerList))
                    {
                        // A snapshot taken under the lock, so registrations that change during
                        // dispatch take effect from the next message.
                        handlers = handlerList.ToArray();
                    }
                }

                if (handlers != null)
                {
                    foreach (var handler in handlers)
                    {
                        try
                        {
                            handler(message);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error in handler for event type {eventType.Value}", ex);
                        }
                    }
                }
                else
                {
                    _logger.Debug($"No handlers registered for event type: {eventType.Value}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error handling WebSocket message: {message}", ex);
            }
        }

        /// <summary>
        /// Clear all handlers for a specific event type
        /// </summary>
        public void ClearHandlers(EnWebSocketEventType? eventType = null)
        {
            // A null type clears every registration; a given type removes only that type's entry.
            lock (_handlersLock)
            {
                if (eventType != null)
                {
                    _handlers.Remove(eventType.Value);
                    _logger.Debug($"Handlers cleared for event type: {eventType.Value}");
                }
                else
                {
                    _handlers.Clear();
                    _logger.Debug("All handlers cleared");
                }
            }
        }

        /// <summary>
        /// Get count of handlers for an event type
        /// </summary>
        public int GetHandlerCount(EnWebSocketEventType eventType)
        {
            lock (_handlersLock)
            {
                // The count includes duplicate registrations and is 0 for a type with no entry.
                return _handlers.TryGetValue(eventType, out var handlerList) ? handlerList.Count : 0;
            }
        }
    }
}
