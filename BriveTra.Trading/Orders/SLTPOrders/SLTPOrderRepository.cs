using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.SLTPOrders;

/// <summary>
/// Repository for SL/TP order state management.
/// </summary>
public sealed class SLTPOrderRepository
{
    /// <summary>
    /// One entry per order id; concurrent so it can be read and written from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<TicketId, SLTPOrder> _orders;

    /// <summary>
    /// Gets the number of orders in the repository.
    /// </summary>
    public int Count => _orders.Count;

    /// <summary>
    /// Initializes a new instance of the <see cref="SLTPOrderRepository"/> class.
    /// </summary>
    public SLTPOrderRepository()
    {
        _orders = new ConcurrentDictionary<TicketId, SLTPOrder>();
    }

    /// <summary>
    /// Adds a SL/TP order to the repository.
    /// </summary>
    /// <param name="order">The SL/TP order.</param>
    public void Add(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // An existing order with the same id is kept and the new one dropped.
        _orders.TryAdd(order.Id, order);
    }

    /// <summary>
    /// Updates an existing SL/TP order in the repository.
    /// </summary>
    /// <param name="order">The SL/TP order.</param>
    public void Update(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // Unknown ids are ignored rather than added; an entry removed by another thread stays
        // removed.
        while (_orders.TryGetValue(order.Id, out var current)
               && !_orders.TryUpdate(order.Id, order, current))
        {
        }
    }

    /// <summary>
    /// Adds or replaces a SL/TP order in the repository.
    /// </summary>
    /// <param name="order">The SL/TP order.</param>
    public void AddOrUpdate(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // Replaces any existing order with the same id.
        _orders[order.Id] = order;
    }

    /// <summary>
    /// Removes a SL/TP order from the repository.
    /// </summary>
    /// <param name="orderId">The order ID.</param>
    /// <returns>True if removed; otherwise false.</returns>
    public bool Remove(TicketId orderId)
    {
        return _orders.TryRemove(orderId, out _);
    }

    /// <summary>
    /// Gets a SL/TP order by ID.
    /// </summary>
    /// <param name="orderId">The order ID.</param>
    /// <returns>The SL/TP order if found; otherwise null.</returns>
    public SLTPOrder? Get(TicketId orderId)
    {
        _orders.TryGetValue(orderId, out var order);
        return order;
    }

    /// <summary>
    /// Gets all SL/TP orders in the repository.
    /// </summary>
    /// <returns>All SL/TP orders.</returns>
    public IEnumerable<SLTPOrder> GetAll()
    {
        // Returns the live values collection, not a copy.
        return _orders.Values;
    }

    /// <summary>
    /// Gets all SL/TP orders for a specific account.
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <returns>SL/TP orders for the account.</returns>
    public IEnumerable<SLTPOrder> GetByAccountId(AccountId accountId)
    {
        // Capacity is sized to the whole store, an upper bound on matches.
        var result = new List<SLTPOrder>(_orders.Count);
        foreach (var order in _orders.Values)
        {
            if (order.AccountId.Equals(accountId))
                result.Add(order);
        }

        return result;
    }

    /// <summary>
    /// Gets all SL/TP orders for a specific position.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <returns>SL/TP orders for the position.</returns>
    public IEnumerable<SLTPOrder> GetByPositionId(TicketId positionId)
    {
        var result = new List<SLTPOrder>(_orders.Count);
        foreach (var order in _orders.Values)
        {
            // Several orders may point to one position; all are returned.
            if (order.PositionId.Equals(positionId))
                result.Add(order);
        }

        return result;
    }

    /// <summary>
    /// Gets all SL/TP orders for a specific symbol.
    /// </summary>
    /// <param name="symbolId">The symbol ID.</param>
    /// <returns>SL/TP orders for the symbol.</returns>
    public IEnumerable<SLTPOrder> GetBySymbolId(SymbolId symbolId)
    {
        // Snapshot list; an unknown symbol yields an empty list.
        var result = new List<SLTPOrder>(_orders.Count);
        foreach (var order in _orders.Values)
        {
            if (order.SymbolId == symbolId)
                result.Add(order);
        }

        return result;
    }

    /// <summary>
    /// Checks if a SL/TP order exists.
    /// </summary>
    /// <param name="orderId">The order ID.</param>
    /// <returns>True if it exists; otherwise false.</returns>
    public bool Exists(TicketId orderId)
    {
        return _orders.ContainsKey(orderId);
    }

    /// <summary>
    /// Clears all SL/TP orders.
    /// </summary>
    public void Clear()
    {
        // Removes orders for every account and position.
        _orders.Clear();
    }
}
