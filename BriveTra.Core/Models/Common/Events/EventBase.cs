/*
 * Base for events, carrying a type, an optional owner, an id and an occurrence time.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Common.Events;

public abstract class EventBase
{
    public EnWebSocketEventType EventType { get; set; }
    public ulong? EventOwner { get; set; }
    public DateTime OccurredAt { get; set; }
    public Guid EventId { get; set; }
    /// <summary>
    /// Stamps a fresh Guid and the current UTC time; calling it again overwrites both.
    /// </summary>
    public void InitializeNewEvent()
    {
        EventId = Guid.NewGuid();
        OccurredAt = DateTime.UtcNow;
    }
}
