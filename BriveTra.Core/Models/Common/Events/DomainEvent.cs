/*
 * Adds a name, a typed payload and optional metadata to the fields shared through EventBase.
 */
namespace BriveTra.Core.Models.Common.Events;

public sealed class DomainEvent<T> : EventBase
{
    public string EventName { get; set; } = string.Empty;
    public T? Data { get; set; }
    public Dictionary<string, object>? Metadata { get; set; }
}
