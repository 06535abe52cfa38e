/*
 * Contract for a store keyed by SymbolId that keeps one MarketTickQuote per symbol, so AddOrUpdate
 * replaces the previous quote.
 */
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// Latest tick per symbol.
/// </summary>
public interface ITickRepository
{
    int Count { get; }
    void AddOrUpdate(MarketTickQuote tick);
    void AddOrUpdateRange(IEnumerable<MarketTickQuote> ticks);
    MarketTickQuote? Get(SymbolId symbolId);
    IEnumerable<MarketTickQuote> GetAll();
    bool Exists(SymbolId symbolId);
    bool Remove(SymbolId symbolId);
    void Clear();
}
