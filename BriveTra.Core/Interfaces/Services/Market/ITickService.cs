/*
 * Contract for live ticks: ProcessIncomingTick and ProcessIncomingTicks take quotes in,
 * GetLatestTick and GetAllLatestTicks read them back, and SubscribeToSymbol and IsSubscribed track
 * which symbols are wanted.
 */
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Market;

public interface ITickService
{
    event EventHandler<MarketTickQuote>? TickReceived;
    event EventHandler<SymbolId>? SymbolSubscriptionRequested;
    MarketTickQuote? GetLatestTick(SymbolId symbolId);
    IEnumerable<MarketTickQuote> GetAllLatestTicks();
    void SubscribeToSymbol(SymbolId symbolId);
    void UnsubscribeFromSymbol(SymbolId symbolId);
    bool IsSubscribed(SymbolId symbolId);
    void ProcessIncomingTick(MarketTickQuote tick);
    void ProcessIncomingTicks(IEnumerable<MarketTickQuote> ticks);
    void Clear();
    int GetTickCount();
    /// <summary>
    /// Exposes the underlying tick store directly.
    /// </summary>
    ITickRepository GetRepository();
}
