using System.Text.Json.Serialization;

// ReSharper disable once CheckNamespace
namespace BriveTra.Core.Models.ValueObject;

/// <summary>
/// Strongly typed numeric id; 0 is the unset value.
/// </summary>
[JsonConverter(typeof(StrongIdJsonConverter<TicketId>))]
public readonly record struct TicketId(ulong Value) : IStrongId<TicketId, ulong>
{
    public static TicketId Default => default;
    public bool IsValid => Value > 0;
    public override string ToString() => Value.ToString();
}
