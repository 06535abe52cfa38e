/*
 * Keeps pending orders in a thread-safe in-memory map keyed by order id, which callers fill, query
 * and empty concurrently. Add keeps the first order stored for a duplicate id, Update changes only
 * ids already present, and AddOrUpdate always writes. Every query returns a snapshot taken at call
 * time, and the account and symbol lookups scan all entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.PendingOrders;

public sealed class PendingOrderRepository
{
    #region Properties
    
    public int Count => _orders.Count;
    
    #endregion
    
    #region Methods

    #region Public Methods

    public void Add(PendingOrder order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        // TryAdd returns false for a duplicate id and that result is discarded, so the existing
        // order stays and no error is raised.
        _orders.TryAdd(order.Id, order);
    }

    public void Update(PendingOrder order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        // Only replaces entries that already exist; an entry removed by another thread stays removed.
        while (_orders.TryGetValue(order.Id, out PendingOrder current)
               && !_orders.TryUpdate(order.Id, order, current))
        {
        }
    }

    public void AddOrUpdate(PendingOrder order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        // The indexer set inserts or overwrites, so the last writer for an id wins.
        _orders[order.Id] = order;
    }

    public bool Remove(TicketId orderId)
    {
        return _orders.TryRemove(orderId, out _);
    }

    public PendingOrder Get(TicketId orderId)
    {
        // A missing id yields null, since TryGetValue leaves the out value at its default.
        _orders.TryGetValue(orderId, out PendingOrder order);

        return order;
    }

    public IEnumerable<PendingOrder> GetAll()
    {
        return _orders.Values;
    }

    public IEnumerable<PendingOrder> GetByAccountId(AccountId accountId)
    {
        // Sized to the full count so the list never has to grow, even when every order matches.
        var result = new List<PendingOrder>(_orders.Count);

        foreach (PendingOrder order in _orders.Values)
        {
            if (order.AccountId.Equals(accountId))
                result.Add(order);
        }

        return result;
    }

    public IEnumerable<PendingOrder> GetBySymbolId(SymbolId symbolId)
    {
        var result = new List<PendingOrder>(_orders.Count);

        foreach (PendingOrder order in _orders.Values)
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

    #region Fields

    // Cached pending orders, keyed by order id.
    private readonly ConcurrentDictionary<TicketId, PendingOrder> _orders;

    #endregion

    #region Constructors

    public PendingOrderRepository()
    {
        _orders = new ConcurrentDictionary<TicketId, PendingOrder>();
    }

    #endregion

    #endregion
}
