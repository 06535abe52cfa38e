/*
 * List of symbol ids to unsubscribe; it is empty by default rather than null.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.MarketData;

public sealed class UnsubscribeSymbolsRequest
{
    public List<SymbolId> SymbolIds { get; set; } = [];
}
