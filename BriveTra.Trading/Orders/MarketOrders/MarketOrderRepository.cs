/*
 * Keeps market orders in memory in a thread-safe dictionary keyed by ticket id, and every member
 * reads or writes that one dictionary directly. Writes come in three forms: insert only when the
 * id is absent, replace only when it is present, or overwrite unconditionally. Reads return one
 * order or null, the dictionary's current values, or a new list filtered by account or symbol.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.MarketOrders
{
    public sealed class MarketOrderRepository
    {
        /// <summary>
        /// Keyed by each order's Id, so at most one order per ticket is held at a time.
        /// </summary>
        private readonly ConcurrentDictionary<TicketId, MarketOrder> _orders;

        public int Count => _orders.Count;

        public MarketOrderRepository()
        {
            _orders = new ConcurrentDictionary<TicketId, MarketOrder>();
        }

        #region Write

        public void Add(MarketOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // TryAdd leaves an existing entry untouched, so adding a second order with an Id
            // already present keeps the first one and reports nothing to the caller.
            _orders.TryAdd(order.Id, order);
        }
        
        /// <summary>
        /// TryUpdate only swaps if the stored value still equals the one just read; if another
        /// thread replaced it in between, the loop rereads and tries again until it succeeds or the
        /// entry is gone.
        /// </summary>
        public void Update(MarketOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Only replaces entries that already exist; an entry removed by another thread stays removed.
            while (_orders.TryGetValue(order.Id, out var current)
                   && !_orders.TryUpdate(order.Id, order, current))
            {
            }
        }

        public void AddOrUpdate(MarketOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // The indexer inserts or replaces in one step, so when two threads write the same Id
            // the later write wins.
            _orders[order.Id] = order;
        }
        
        public bool Remove(TicketId orderId)
        {
            return _orders.TryRemove(orderId, out _);
        }
        
        #endregion

        #region Read

        /// <summary>
        /// The out variable stays null when the id is missing, so callers get null instead of an
        /// exception.
        /// </summary>
        public MarketOrder? Get(TicketId orderId)
        {
            _orders.TryGetValue(orderId, out var order);
            return order;
        }

        public IEnumerable<MarketOrder> GetAll()
        {
            return _orders.Values;
        }

        public IEnumerable<MarketOrder> GetByAccountId(AccountId accountId)
        {
            // Capacity is set to the full count so the list never has to grow, and callers receive
            // their own list rather than a view of the dictionary.
            var result = new List<MarketOrder>(_orders.Count);

            foreach (var order in _orders.Values)
            {
                if (order.AccountId.Equals(accountId))
                    result.Add(order);
            }

            return result;
        }

        public IEnumerable<MarketOrder> GetBySymbolId(SymbolId symbolId)
        {
            var result = new List<MarketOrder>(_orders.Count);

            foreach (var order in _orders.Values)
            {
                if (order.SymbolId == symbolId)
                    result.Add(order);
            }

            return result;
        }

        public bool Exists(TicketId orderId)
        {
            return _orders.ContainsKey(orderId);
        }

        public void Clear()
        {
            _orders.Clear();
        }

        #endregion
    }
}
