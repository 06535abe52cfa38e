/*
 * Result of a subscription call, with a success flag, an optional message and an optional list of
 * symbol ids.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.MarketData;

public sealed class SubscriptionResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<SymbolId>? SymbolIds { get; set; }
}
