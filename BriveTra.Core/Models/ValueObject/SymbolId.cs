using System.Text.Json.Serialization;

// ReSharper disable once CheckNamespace
namespace BriveTra.Core.Models.ValueObject;

/// <summary>
/// Strongly typed numeric id; 0 is the unset value.
/// </summary>
[JsonConverter(typeof(StrongIdJsonConverter<SymbolId>))]
public readonly record struct SymbolId(ulong Value) : IStrongId<SymbolId, ulong>
{
    public static SymbolId Default => default;
    public bool IsValid => Value > 0;
    public override string ToString() => Value.ToString();
}
