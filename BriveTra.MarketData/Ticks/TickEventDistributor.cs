/*
 * Fans each incoming tick out to two audiences: everyone attached to TickReceived, and handlers
 * registered for the tick's own symbol. Per-symbol handlers live in lists keyed by symbol, and
 * every change to or walk over a list happens under one shared lock, so subscription changes from
 * other threads wait while a tick is delivered.
 */
using BriveTra.Infrastructure.Logging;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Distributes tick events to registered subscribers
    /// </summary>
    public sealed class TickEventDistributor
    {
        /// <summary>
        /// Broadcast event raised for every non-null tick regardless of symbol, before any
        /// per-symbol handler runs.
        /// </summary>
        public event EventHandler<MarketTickQuote>? TickReceived;

        /// <summary>
        /// The dictionary is concurrent but its List values are not, which is why they are only
        /// touched inside _lockObject.
        /// </summary>
        private readonly ConcurrentDictionary<SymbolId, List<EventHandler<MarketTickQuote>>> _symbolSubscribers;
        private readonly object _lockObject = new();
        private readonly FileLogger _logger;

        public TickEventDistributor()
        {
            _symbolSubscribers = new ConcurrentDictionary<SymbolId, List<EventHandler<MarketTickQuote>>>();
            _logger = LogManager.Instance.GetLogger(nameof(TickEventDistributor));
        }

        /// <summary>
        /// Distributes a tick to all subscribers
        /// </summary>
        public void Distribute(MarketTickQuote tick)
        {
            if (tick == null)
                return;

            _logger.Debug($"Distributing tick for symbol: {tick.SymbolId}.");

            // Broadcast to all listeners
            TickReceived?.Invoke(this, tick);

            // Notify symbol-specific subscribers
            if (_symbolSubscribers.TryGetValue(tick.SymbolId, out var subscribers))
            {
                // The broadcast above has no try/catch, so an exception from a TickReceived
                // handler leaves this method before these handlers run. Here each handler is
                // isolated: a throwing one is logged and the rest still get the tick.
                lock (_lockObject)
                {
                    // Iterating a copy means a handler that subscribes or unsubscribes on the same
                    // thread (the lock is re-entrant) does not break the loop.
                    foreach (var subscriber in subscribers.ToList())
                    {
                        try
                        {
                            subscriber?.Invoke(this, tick);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error invoking tick subscriber for symbol: {tick.SymbolId}.", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to tick events for a specific symbol
        /// </summary>
        public void SubscribeToSymbol(SymbolId symbolId, EventHandler<MarketTickQuote> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (_lockObject)
            {
                var subscribers = _symbolSubscribers.GetOrAdd(symbolId, _ => new List<EventHandler<MarketTickQuote>>());
                // Delegate equality blocks duplicates, so registering the same handler twice still
                // delivers each tick to it once.
                if (!subscribers.Contains(handler))
                {
                    subscribers.Add(handler);
                    _logger.Debug($"Subscribed to tick symbol: {symbolId}.");
                }
            }
        }

        /// <summary>
        /// Unsubscribes from tick events for a specific symbol
        /// </summary>
        public void UnsubscribeFromSymbol(SymbolId symbolId, EventHandler<MarketTickQuote> handler)
        {
            if (handler == null)
                return;

            if (_symbolSubscribers.TryGetValue(symbolId, out var subscribers))
            {
                lock (_lockObject)
                {
                    // Removing an unknown handler does nothing; the list stays even when it
                    // becomes empty.
                    subscribers.Remove(handler);
                    _logger.Debug($"Unsubscribed from tick symbol: {symbolId}.");
                }
            }
        }

        /// <summary>
        /// Removes all subscribers for a symbol
        /// </summary>
        public void UnsubscribeAll(SymbolId symbolId)
        {
            // Drops the whole list in one step; a later SubscribeToSymbol starts a fresh empty
            // list for that symbol.
            _symbolSubscribers.TryRemove(symbolId, out _);
            _logger.Debug($"Unsubscribed all handlers from tick symbol: {symbolId}.");
        }

        /// <summary>
        /// Clears all subscriptions
        /// </summary>
        public void ClearAllSubscriptions()
        {
            // Only per-symbol handlers are cleared; TickReceived listeners stay attached.
            lock (_lockObject)
            {
                _symbolSubscribers.Clear();
            }
            _logger.Debug("Cleared all tick subscriptions.");
        }
    }
}
