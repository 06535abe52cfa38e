using System.Text.Json.Serialization;

// ReSharper disable once CheckNamespace
namespace BriveTra.Core.Models.ValueObject;

/// <summary>
/// Strongly typed numeric id; 0 is the unset value.
/// </summary>
[JsonConverter(typeof(StrongIdJsonConverter<AccountId>))]
public readonly record struct AccountId(ulong Value) : IStrongId<AccountId, ulong>
{
    public static AccountId Default => default;
    public bool IsValid => Value > 0;
    public override string ToString() => Value.ToString();
}
