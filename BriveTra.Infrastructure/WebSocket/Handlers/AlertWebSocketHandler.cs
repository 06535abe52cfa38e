using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// WebSocket handler for processing alert-related messages.
/// Handles conversion of raw WebSocket messages to Alert entities.
/// </summary>
public sealed class AlertWebSocketHandler
{
    private readonly FileLogger _logger;
    private readonly MessageDeserializer _deserializer;

    /// <summary>
    /// Event raised when a new alert is received
    /// </summary>
    public event EventHandler<AlertEventArgs>? AlertReceived;

    /// <summary>
    /// Initializes a new instance of AlertWebSocketHandler
    /// </summary>
    public AlertWebSocketHandler()
    {
        _logger = LogManager.Instance.GetLogger(nameof(AlertWebSocketHandler));
        _deserializer = MessageDeserializer.Instance;
    }

    /// <summary>
    /// Handles incoming alert WebSocket message
    /// </summary>
    /// <param name="message">Raw WebSocket message</param>
    public void HandleMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Any exception from deserializing or from a subscriber's handler is caught here, so one
        // bad message or listener never stops the caller's receive loop.
        try
        {
            // Messages whose event type cannot be read are dropped silently; only exceptions reach
            // the log below.
            var eventType = _deserializer.ExtractEventType(message);
            if (!eventType.HasValue)
                return;

            // Event types outside the three alert cases fall through the switch and are ignored
            // without logging.
            switch (eventType.Value)
            {
                case EnWebSocketEventType.AlertNew:
                    HandleNewAlert(message);
                    break;
                case EnWebSocketEventType.AlertUpdate:
                    HandleUpdateAlert(message);
                    break;
                case EnWebSocketEventType.AlertDelete:
                    HandleDeleteAlert(message);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The full raw message is logged so the failing payload can be inspected.
            _logger.Error($"Error handling alert message: {message}", ex);
        }
    }

    private void HandleNewAlert(string message)
    {
        var wsMessage = _deserializer.DeserializeWebSocketMessage<Alert>(message);
        // A new alert with no payload object raises no event.
        if (wsMessage?.Value == null)
            return;

        // Subscribers run synchronously on the caller's thread before the debug line is written.
        AlertReceived?.Invoke(this, new AlertEventArgs
        {
            Alert = wsMessage.Value,
            EventType = AlertEventType.New,
            EventOwner = wsMessage.EventOwner
        });

        _logger.Debug($"New alert received: ID={wsMessage.Value.Id}, Title={wsMessage.Value.Value}");
    }

    private void HandleUpdateAlert(string message)
    {
        var wsMessage = _deserializer.DeserializeWebSocketMessage<Alert>(message);
        if (wsMessage?.Value == null)
            return;

        AlertReceived?.Invoke(this, new AlertEventArgs
        {
            Alert = wsMessage.Value,
            EventType = AlertEventType.Update,
            EventOwner = wsMessage.EventOwner
        });

        _logger.Debug($"Alert updated: ID={wsMessage.Value.Id}");
    }

    private void HandleDeleteAlert(string message)
    {
        // Delete messages carry only the numeric alert id as their value, not an alert object.
        var wsMessage = _deserializer.DeserializeWebSocketMessage<ulong>(message);
        // Only a missing message is rejected; an absent id deserializes to 0 and is still
        // published as a delete.
        if (wsMessage == null)
            return;

        // Alert stays null on deletes, so listeners must read AlertId instead.
        AlertReceived?.Invoke(this, new AlertEventArgs
        {
            Alert = null,
            EventType = AlertEventType.Delete,
            EventOwner = wsMessage.EventOwner,
            AlertId = wsMessage.Value
        });

        _logger.Debug($"Alert deleted: ID={wsMessage.Value}");
    }
}

/// <summary>
/// Event arguments for alert events
/// </summary>
public sealed class AlertEventArgs : EventArgs
{
    /// <summary>
    /// The alert entity (null for delete operations)
    /// </summary>
    public Alert? Alert { get; set; }

    /// <summary>
    /// Type of event that occurred
    /// </summary>
    public AlertEventType EventType { get; set; }

    /// <summary>
    /// Event owner/subscription ID
    /// </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Alert ID (used for delete operations)
    /// </summary>
    public ulong AlertId { get; set; }
}
