using BriveTra.Core.Enums;

namespace BriveTra.Trading.Symbols;

/// <summary>
/// Outcome of a TradabilityGuard check.
/// </summary>
public readonly record struct SymbolTradabilityResult(bool IsAllowed, EnTradabilityReason Reason)
{
    /// <summary>
    /// A new value on each read; as a record struct, results compare by IsAllowed and Reason.
    /// </summary>
    public static SymbolTradabilityResult Allowed => new(true, EnTradabilityReason.None);
    public static SymbolTradabilityResult Refused(EnTradabilityReason reason) => new(false, reason);
}
