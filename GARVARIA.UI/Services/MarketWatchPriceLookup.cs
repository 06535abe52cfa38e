using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

/// <summary>The live bid/ask of a symbol, as the Market Watch shows it: the client's latest tick.</summary>
public static class MarketWatchPriceLookup
{
    /// <summary>Bid and ask of the latest tick (by id, else by name); the fallbacks when there is none. Found tells which.</summary>
    public static (double Bid, double Ask, bool Found) GetPrices(string? symbolName, SymbolId symbolId, double fallbackBid, double fallbackAsk)
    {
        var marketData = BriveTraClientService.Instance.Client?.MarketData;
        if (marketData == null)
            return (fallbackBid, fallbackAsk, false);

        if (!symbolId.IsValid && !string.IsNullOrEmpty(symbolName))
            symbolId = marketData.GetCachedSymbolByName(symbolName)?.Id ?? default;
        var tick = symbolId.IsValid ? marketData.GetLatestTick(symbolId) : null;
        if (tick is { Bid: > 0, Ask: > 0 })
            return (tick.Bid, tick.Ask, true);

        var symbol = symbolId.IsValid ? marketData.GetCachedSymbol(symbolId) : null;
        if (symbol is { Bid: > 0, Ask: > 0 })
            return (symbol.Bid, symbol.Ask, true);
        return (fallbackBid, fallbackAsk, false);
    }
}
