/*
 * List of symbol ids to subscribe; it is empty by default rather than null.
 */
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.MarketData;

public sealed class SubscribeSymbolsRequest
{
    public List<SymbolId> SymbolIds { get; set; } = [];
}
