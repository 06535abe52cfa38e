using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// WebSocket handler for processing mail-related messages.
/// Handles conversion of raw WebSocket messages to Mail entities.
/// </summary>
public sealed class MailWebSocketHandler
{
    private readonly FileLogger _logger;
    private readonly MessageDeserializer _deserializer;

    /// <summary>
    /// Event raised when a new mail is received
    /// </summary>
    public event EventHandler<MailEventArgs>? MailReceived;

    /// <summary>
    /// Initializes a new instance of MailWebSocketHandler
    /// </summary>
    public MailWebSocketHandler()
    {
        _logger = LogManager.Instance.GetLogger(nameof(MailWebSocketHandler));
        _deserializer = MessageDeserializer.Instance;
    }

    /// <summary>
    /// Handles incoming mail WebSocket message
    /// </summary>
    /// <param name="message">Raw WebSocket message</param>
    public void HandleMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Exceptions from parsing or from MailReceived subscribers are caught and logged, so the
        // caller keeps receiving.
        try
        {
            // Messages whose event type cannot be read are dropped without logging.
            var eventType = _deserializer.ExtractEventType(message);
            if (!eventType.HasValue)
                return;

            // Mail has only new and delete events; any other type, including updates, is ignored.
            switch (eventType.Value)
            {
                case EnWebSocketEventType.MailNew:
                    HandleNewMail(message);
                    break;
                case EnWebSocketEventType.MailDelete:
                    HandleDeleteMail(message);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Error handling mail message: {message}", ex);
        }
    }

    private void HandleNewMail(string message)
    {
        var wsMessage = _deserializer.DeserializeWebSocketMessage<Mail>(message);
        // A new-mail message without a mail payload raises no event.
        if (wsMessage?.Value == null)
            return;

        MailReceived?.Invoke(this, new MailEventArgs
        {
            Mail = wsMessage.Value,
            EventType = MailEventType.New,
            EventOwner = wsMessage.EventOwner
        });

        _logger.Debug($"New mail received: ID={wsMessage.Value.Id}, Subject={wsMessage.Value.Subject}");
    }

    private void HandleDeleteMail(string message)
    {
        // Delete messages carry only the numeric mail id.
        var wsMessage = _deserializer.DeserializeWebSocketMessage<ulong>(message);
        // An absent id is not rejected here; it arrives as 0 in MailId.
        if (wsMessage == null)
            return;

        // Mail is null on deletes; listeners identify the item by MailId.
        MailReceived?.Invoke(this, new MailEventArgs
        {
            Mail = null,
            EventType = MailEventType.Delete,
            EventOwner = wsMessage.EventOwner,
            MailId = wsMessage.Value
        });

        _logger.Debug($"Mail deleted: ID={wsMessage.Value}");
    }
}

/// <summary>
/// Event arguments for mail events
/// </summary>
public sealed class MailEventArgs : EventArgs
{
    /// <summary>
    /// The mail entity (null for delete operations)
    /// </summary>
    public Mail? Mail { get; set; }

    /// <summary>
    /// Type of event that occurred
    /// </summary>
    public MailEventType EventType { get; set; }

    /// <summary>
    /// Event owner/subscription ID
    /// </summary>
    public long? EventOwner { get; set; }

    /// <summary>
    /// Mail ID (used for delete operations)
    /// </summary>
    public ulong MailId { get; set; }
}
