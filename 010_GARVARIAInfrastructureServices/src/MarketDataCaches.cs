namespace GARVARIA.Infrastructure.Services;

/// <summary>The symbols the program has looked up, per login.</summary>
public sealed class SymbolCacheService
{
    public void Clear() { }
}

/// <summary>The last ticks received, per symbol.</summary>
public sealed class TickCacheService
{
    public void ClearAll() { }
}

/// <summary>Indicator values computed for the open charts.</summary>
public sealed class IndicatorCacheService
{
    public void ClearMemoryCacheOnly() { }
}
