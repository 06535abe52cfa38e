/*
 * Socket message with its event type as a raw int, an optional owner and subscription type, and a
 * class payload.
 */
namespace BriveTra.Core.Models.Common.Events;

public sealed class WebSocketEvent<T> where T : class
{
    public int EventType { get; set; }
    public ulong? EventOwner { get; set; }
    public int? SubscriptionType { get; set; }
    public T? Value { get; set; }
}
