/*
 * Socket message with its event type as an enum, a typed payload, and a receipt time that nothing
 * here sets.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Common.Responses;

public sealed class WebSocketResponse<T>
{
    public EnWebSocketEventType EventType { get; set; }
    public ulong? EventOwner { get; set; }
    public int? SubscriptionType { get; set; }
    public T? Value { get; set; }
    public DateTime ReceivedAt { get; set; }
}
