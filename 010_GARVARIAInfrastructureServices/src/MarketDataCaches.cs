using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

/// <summary>The symbols the program has looked up, per login.</summary>
public sealed class SymbolCacheService
{
    private readonly Dictionary<string, Symbol> _symbols = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The symbol of this name, looked up once in the client's symbol list; null if the login has none.</summary>
    public Symbol? GetSymbol(string symbolName)
    {
        lock (_symbols)
        {
            if (_symbols.TryGetValue(symbolName, out var cached)) return cached;
            var symbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbolByName(symbolName);
            if (symbol != null) _symbols[symbolName] = symbol;
            return symbol;
        }
    }

    public void Clear()
    {
        lock (_symbols) _symbols.Clear();
    }
}

/// <summary>The last ticks received, per symbol.</summary>
public sealed class TickCacheService
{
    private readonly Dictionary<SymbolId, MarketTickQuote> _ticks = new();

    public void Update(MarketTickQuote tick)
    {
        lock (_ticks) _ticks[tick.SymbolId] = tick;
    }

    public MarketTickQuote? GetLastTick(SymbolId symbolId)
    {
        lock (_ticks) return _ticks.TryGetValue(symbolId, out var tick) ? tick : null;
    }

    public void ClearAll()
    {
        lock (_ticks) _ticks.Clear();
    }
}

/// <summary>Indicator values computed for the open charts.</summary>
public sealed class IndicatorCacheService
{
    public void ClearMemoryCacheOnly() { }
}
