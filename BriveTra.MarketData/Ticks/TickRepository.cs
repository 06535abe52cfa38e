/*
 * Keeps only the most recent quote per symbol in a concurrent dictionary, replacing whatever was
 * stored before; readers get single quotes, a snapshot of all, or existence checks.
 */
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// In-memory storage for tick data
    /// </summary>
    public sealed class TickRepository : ITickRepository
    {
        private readonly ConcurrentDictionary<SymbolId, MarketTickQuote> _ticks;
        private readonly object _lockObject = new();

        public int Count => _ticks.Count;

        public TickRepository()
        {
            _ticks = new ConcurrentDictionary<SymbolId, MarketTickQuote>();
        }

        public void AddOrUpdate(MarketTickQuote tick)
        {
            if (tick == null)
                throw new ArgumentNullException(nameof(tick));

            // The newest call always wins, regardless of the quote's own timestamp, so an older
            // tick arriving later overwrites a newer one.
            _ticks.AddOrUpdate(tick.SymbolId, tick, (key, oldValue) => tick);
        }

        public void AddOrUpdateRange(IEnumerable<MarketTickQuote> ticks)
        {
            if (ticks == null)
                throw new ArgumentNullException(nameof(ticks));

            // Stored one at a time: a null element throws at that point, and the elements before
            // it stay stored.
            foreach (var tick in ticks)
            {
                AddOrUpdate(tick);
            }
        }

        public MarketTickQuote? Get(SymbolId symbolId)
        {
            _ticks.TryGetValue(symbolId, out var tick);
            return tick;
        }

        public IEnumerable<MarketTickQuote> GetAll()
        {
            // Copied to a list so callers get a snapshot that later updates do not alter.
            return _ticks.Values.ToList();
        }

        public bool Exists(SymbolId symbolId)
        {
            return _ticks.ContainsKey(symbolId);
        }

        public bool Remove(SymbolId symbolId)
        {
            return _ticks.TryRemove(symbolId, out _);
        }

        public void Clear()
        {
            _ticks.Clear();
        }
    }
}
