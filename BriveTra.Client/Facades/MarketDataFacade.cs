/*
 * Gives one object for market data: the symbol list and its cache, latest ticks, live tick
 * subscriptions, and candle history. Symbol, tick and candle calls go to the three injected
 * services. Hub bookkeeping is different: the subscribed symbols, open-position symbols, bulk
 * unsubscribe and connection stop go straight to the shared MarketDataHubManager.Instance. As a
 * result, those calls act on the hub used by the whole process, not on anything owned by this
 * facade.
 */
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.SignalR;
using BriveTra.MarketData.Candles;
using BriveTra.MarketData.Ticks;
using BriveTra.Trading.Symbols;

namespace BriveTra.Client.Facades
{
    /// <summary>
    /// Symbols, live ticks (pushed by the market-data hub) and candles.
    /// </summary>
    public class MarketDataFacade
    {
        private readonly TickService _tickService;
        private readonly SymbolService _symbolService;
        private readonly CandleService _candleService;

        public MarketDataFacade(TickService tickService, SymbolService symbolService, CandleService candleService)
        {
            _tickService = tickService;
            _symbolService = symbolService;
            _candleService = candleService;
        }

        /// <summary>
        /// Handlers are attached to and removed from the tick service's own event. To unsubscribe,
        /// pass the same delegate that was added; a new lambda will not match.
        /// </summary>
        public event EventHandler<MarketTickQuote>? TickReceived
        {
            add => _tickService.TickReceived += value;
            remove => _tickService.TickReceived -= value;
        }

        public Task<ApiResponse<IEnumerable<Symbol>>> GetAllSymbolsAsync(CancellationToken cancellationToken = default)
            => _symbolService.GetAllSymbolsAsync(cancellationToken);

        /// <summary>
        /// Both cached lookups are synchronous and return null when the symbol is not in the symbol
        /// service's cache.
        /// </summary>
        public Symbol? GetCachedSymbol(SymbolId symbolId) => _symbolService.GetCachedSymbol(symbolId);

        public Symbol? GetCachedSymbolByName(string symbolName) => _symbolService.GetCachedSymbolByName(symbolName);

        /// <summary>
        /// Returns null when the tick service holds no tick for the symbol.
        /// </summary>
        public MarketTickQuote? GetLatestTick(SymbolId symbolId) => _tickService.GetLatestTick(symbolId);

        /// <summary>
        /// A symbol's candles of one period between From and To.
        /// </summary>
        public Task<ApiResponse<IEnumerable<Candle>>> GetChartHistoryAsync(GetChartHistoryRequest request, CancellationToken cancellationToken = default)
            => _candleService.GetChartHistoryAsync(request, cancellationToken);

        /// <summary>
        /// Asks for live ticks of a symbol; the hub subscribes on the server.
        /// </summary>
        public void SubscribeToSymbol(SymbolId symbolId) => _tickService.SubscribeToSymbol(symbolId);

        /// <summary>
        /// Removes one symbol through the tick service. The bulk variant below talks to the hub
        /// directly and bypasses the tick service.
        /// </summary>
        public void UnsubscribeFromSymbol(SymbolId symbolId) => _tickService.UnsubscribeFromSymbol(symbolId);

        /// <summary>
        /// This member and the ones after it use the process-wide hub singleton rather than an
        /// injected service.
        /// </summary>
        public IEnumerable<SymbolId> GetSignalRSubscribedSymbols() => MarketDataHubManager.Instance.GetSubscribedSymbols();

        public IEnumerable<SymbolId> GetOpenPositionSymbols() => MarketDataHubManager.Instance.GetOpenPositionSymbols();

        public void UnmarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds) => MarketDataHubManager.Instance.UnmarkSymbolsAsOpenPosition(symbolIds);

        public Task UnsubscribeFromSymbolsViaSignalRAsync(IEnumerable<SymbolId> symbolIds, CancellationToken cancellationToken = default)
            => MarketDataHubManager.Instance.UnsubscribeFromSymbolsAsync(symbolIds, cancellationToken);

        /// <summary>
        /// Stops the shared hub connection, so live ticks stop for every user of
        /// MarketDataHubManager.Instance, not only this facade.
        /// </summary>
        public Task StopSignalRConnectionAsync(CancellationToken cancellationToken = default)
            => MarketDataHubManager.Instance.StopAsync(cancellationToken);
    }
}
