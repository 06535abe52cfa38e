using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Service for managing market tick data and subscriptions (Singleton)
    /// </summary>
    public sealed class TickService : ITickService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, even under concurrent
        /// access. The private constructor keeps this the only instance.
        /// </summary>
        private static readonly Lazy<TickService> _instance = new(() => new TickService());
        public static TickService Instance => _instance.Value;

        /// <summary>
        /// Handlers added here live on the distributor's general event. They survive Clear, which
        /// only drops per-symbol subscriptions.
        /// </summary>
        public event EventHandler<MarketTickQuote>? TickReceived
        {
            add => _eventDistributor.TickReceived += value;
            remove => _eventDistributor.TickReceived -= value;
        }

        public event EventHandler<SymbolId>? SymbolSubscriptionRequested;

        private readonly ITickRepository _tickRepository;
        private readonly TickEventDistributor _eventDistributor;
        private readonly TickUpdateHandler _updateHandler;
        private readonly HashSet<SymbolId> _subscribedSymbols;
        private readonly object _lockObject = new();

        /// <summary>
        /// This instance owns the tick repository and the distributor. The symbol repository is the
        /// shared singleton instance.
        /// </summary>
        private TickService()
        {
            _tickRepository = new TickRepository();
            var symbolRepository = SymbolRepository.Instance;
            _eventDistributor = new TickEventDistributor();
            _updateHandler = new TickUpdateHandler(_tickRepository, symbolRepository, _eventDistributor);
            _subscribedSymbols = new HashSet<SymbolId>();
        }

        /// <summary>
        /// Gets the latest tick for a symbol
        /// </summary>
        public MarketTickQuote? GetLatestTick(SymbolId symbolId)
        {
            return _tickRepository.Get(symbolId);
        }

        /// <summary>
        /// Gets all latest ticks
        /// </summary>
        public IEnumerable<MarketTickQuote> GetAllLatestTicks()
        {
            return _tickRepository.GetAll();
        }

        /// <summary>
        /// Subscribes to tick updates for a symbol
        /// </summary>
        public void SubscribeToSymbol(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                _subscribedSymbols.Add(symbolId);
            }

            // Raised outside the lock, and even when the symbol was already subscribed, so
            // handlers must tolerate repeats.
            SymbolSubscriptionRequested?.Invoke(this, symbolId);
        }

        /// <summary>
        /// Unsubscribes from tick updates for a symbol
        /// </summary>
        public void UnsubscribeFromSymbol(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                _subscribedSymbols.Remove(symbolId);
                // Removes every per-symbol handler for the symbol, including ones registered
                // directly on the distributor.
                _eventDistributor.UnsubscribeAll(symbolId);
            }
        }

        /// <summary>
        /// Checks if subscribed to a symbol
        /// </summary>
        public bool IsSubscribed(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                return _subscribedSymbols.Contains(symbolId);
            }
        }

        /// <summary>
        /// Processes a single incoming tick
        /// </summary>
        public void ProcessIncomingTick(MarketTickQuote tick)
        {
            if (tick == null)
                return;

            _updateHandler.ProcessTick(tick);
        }

        /// <summary>
        /// Processes multiple incoming ticks
        /// </summary>
        public void ProcessIncomingTicks(IEnumerable<MarketTickQuote> ticks)
        {
            // The sequence is enumerated here and again by the handler, so it must yield the same
            // items each time.
            if (ticks == null || !ticks.Any())
                return;

            _updateHandler.ProcessTicks(ticks);
        }

        /// <summary>
        /// Clears all tick data and subscriptions
        /// </summary>
        public void Clear()
        {
            // Cached ticks, subscribed symbols and per-symbol handlers are cleared together under
            // one lock.
            lock (_lockObject)
            {
                _tickRepository.Clear();
                _subscribedSymbols.Clear();
                _eventDistributor.ClearAllSubscriptions();
            }
        }

        /// <summary>
        /// Gets the count of cached ticks
        /// </summary>
        public int GetTickCount()
        {
            return _tickRepository.Count;
        }

        /// <summary>
        /// Gets the tick repository (for advanced scenarios)
        /// </summary>
        public ITickRepository GetRepository()
        {
            return _tickRepository;
        }

        /// <summary>
        /// Gets the event distributor (for advanced scenarios)
        /// </summary>
        public TickEventDistributor GetEventDistributor()
        {
            return _eventDistributor;
        }
    }
}
