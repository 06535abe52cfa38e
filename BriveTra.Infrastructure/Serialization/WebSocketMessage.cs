using BriveTra.Core.Enums;

namespace BriveTra.Infrastructure.Serialization;

/// <summary>
/// Generic envelope for WebSocket event messages.
/// </summary>
public sealed class WebSocketMessage<T>
{
    /// <summary>
    /// Defaults to -1 cast to the enum when the message has no readable eventType.
    /// </summary>
    public EnWebSocketEventType EventType { get; set; }

    public long? EventOwner { get; set; }

    public int? SubscriptionType { get; set; }

    /// <summary>
    /// Holds a cloned JsonElement when the envelope comes from DeserializeRawWebSocketMessage.
    /// </summary>
    public T? Value { get; set; }
}
