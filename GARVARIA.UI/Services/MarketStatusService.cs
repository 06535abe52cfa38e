using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Trading.Symbols;

namespace GARVARIA.UI.Services;

/// <summary>Whether a symbol's market is open now, from its trading times (weekly session, daily closings).</summary>
public static class MarketStatusService
{
    public readonly record struct MarketStatus(bool IsClosed, string Reason);

    public static MarketStatus Check(Symbol? symbol, DateTime? utcNow = null)
    {
        if (symbol == null || TradabilityGuard.IsMarketOpen(symbol.TradingTimes, utcNow ?? DateTime.UtcNow))
            return new MarketStatus(false, string.Empty);
        return new MarketStatus(true, "Market Is Closed");
    }
}
