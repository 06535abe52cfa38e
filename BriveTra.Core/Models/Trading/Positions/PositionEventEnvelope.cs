using System.Text.Json;
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Trading.Positions;

/// <summary>
/// Events-socket envelope of a position event; Value is a position object, or its id on close.
/// </summary>
public sealed class PositionEventEnvelope
{
    public EnEventType EventType { get; set; }
    public ulong? EventOwner { get; set; }
    public int? SubscriptionType { get; set; }
    public JsonElement Value { get; set; }
}
