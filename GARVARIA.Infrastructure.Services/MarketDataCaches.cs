using BriveTra.Core.Models.Market.Symbols;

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

/// <summary>The last ticks received, per symbol; the client keeps them (MarketData.GetLatestTick), so there is nothing to clear here.</summary>
public sealed class TickCacheService
{
    public void ClearAll() { }
}

/// <summary>Indicator values computed for the open charts.</summary>
public sealed class IndicatorCacheService
{
    public void ClearMemoryCacheOnly() { }
}
