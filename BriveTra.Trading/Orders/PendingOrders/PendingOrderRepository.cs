/*
 * Holds pending orders in memory, keyed by ticket id, in one concurrent dictionary shared by all
 * members. Add inserts only new ids, Update replaces only ids already stored, and AddOrUpdate
 * overwrites whatever is there, which is the call PendingOrderService uses for every server
 * response. Reads return a single order or null, the current values, or a new list filtered by
 * account or symbol.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.PendingOrders
{
    public sealed class PendingOrderRepository
    {
        private readonly ConcurrentDictionary<TicketId, PendingOrder> _orders;

        public int Count => _orders.Count;

        public PendingOrderRepository()
        {
            _orders = new ConcurrentDictionary<TicketId, PendingOrder>();
        }

        #region Write

        public void Add(PendingOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // If the Id is already stored, TryAdd returns false and the existing order is kept;
            // the result is discarded, so the caller is not told.
            _orders.TryAdd(order.Id, order);
        }
        
        /// <summary>
        /// The compare-and-swap loop retries when a concurrent writer changes the stored value
        /// between the read and the TryUpdate call.
        /// </summary>
        public void Update(PendingOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Only replaces entries that already exist; an entry removed by another thread stays removed.
            while (_orders.TryGetValue(order.Id, out var current)
                   && !_orders.TryUpdate(order.Id, order, current))
            {
            }
        }

        public void AddOrUpdate(PendingOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Inserts or replaces unconditionally; the last writer for a given Id wins.
            _orders[order.Id] = order;
        }
        
        public bool Remove(TicketId orderId)
        {
            return _orders.TryRemove(orderId, out _);
        }
        
        #endregion

        #region Read

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public PendingOrder? Get(TicketId orderId)
        {
            _orders.TryGetValue(orderId, out var order);
            return order;
        }

        public IEnumerable<PendingOrder> GetAll()
        {
            return _orders.Values;
        }

        public IEnumerable<PendingOrder> GetByAccountId(AccountId accountId)
        {
            // Presized to the whole dictionary so no reallocation occurs; the result is a separate
            // list the caller may change freely.
            var result = new List<PendingOrder>(_orders.Count);

            foreach (var order in _orders.Values)
            {
                if (order.AccountId.Equals(accountId))
                    result.Add(order);
            }

            return result;
        }

        public IEnumerable<PendingOrder> GetBySymbolId(SymbolId symbolId)
        {
            var result = new List<PendingOrder>(_orders.Count);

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
