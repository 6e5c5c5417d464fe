using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.SLTPOrders;

/// <summary>
/// Thread-safe in-memory repository for SL/TP orders
/// </summary>
public sealed class SLTPOrderRepository
{
    private readonly ConcurrentDictionary<TicketId, SLTPOrder> _orders;

    public SLTPOrderRepository()
    {
        _orders = new ConcurrentDictionary<TicketId, SLTPOrder>();
    }

    /// <summary>
    /// Gets the total number of orders (for diagnostics)
    /// </summary>
    public int Count => _orders.Count;

    /// <summary>
    /// Adds an SL/TP order if it is not already present
    /// </summary>
    public void Add(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // TryAdd keeps the existing order for a duplicate ticket; later copies are ignored.
        _orders.TryAdd(order.Id, order);
    }

    /// <summary>
    /// Updates an existing SL/TP order
    /// </summary>
    public void Update(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        // Unlike PositionRepository.Update, this never inserts: an unknown ticket is ignored. The
        // write only succeeds while the entry is still present, so a concurrent Remove cannot be
        // undone.
        while (_orders.TryGetValue(order.Id, out var existing))
        {
            if (_orders.TryUpdate(order.Id, order, existing)) break;
        }
    }

    /// <summary>
    /// Updates or creates an SL/TP order
    /// </summary>
    public void AddOrUpdate(SLTPOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        _orders[order.Id] = order;
    }

    /// <summary>
    /// Removes an SL/TP order by ID
    /// </summary>
    public bool Remove(TicketId orderId)
    {
        return _orders.TryRemove(orderId, out _);
    }

    /// <summary>
    /// Gets an SL/TP order by ID
    /// </summary>
    public SLTPOrder? Get(TicketId orderId)
    {
        _orders.TryGetValue(orderId, out var order);
        return order;
    }

    /// <summary>
    /// Gets all SL/TP orders
    /// </summary>
    public IEnumerable<SLTPOrder> GetAll()
    {
        // Live values view, not a copy; callers may see concurrent changes while enumerating.
        return _orders.Values;
    }
    
    /// <summary>
    /// Gets all SL/TP orders for a specific account
    /// </summary>
    public IEnumerable<SLTPOrder> GetByAccountId(AccountId accountId)
    {
        // Capacity is the whole cache size, an upper bound on matches, so the list never has to
        // grow while filling.
        var orders = new List<SLTPOrder>(_orders.Count);
        foreach (var kvp in _orders.Values)
        {
            if (kvp.AccountId.Equals(accountId)) orders.Add(kvp);
        }
        return orders;
    }

    /// <summary>
    /// Gets all SL/TP orders for a specific position ID
    /// </summary>
    public IEnumerable<SLTPOrder> GetByPositionId(TicketId positionId)
    {
        var orders = new List<SLTPOrder>(_orders.Count);
        foreach (var kvp in _orders.Values)
        {
            // Several orders can refer to one position, so this returns every match rather than
            // the first.
            if (kvp.PositionId.Equals(positionId)) orders.Add(kvp);
        }
        return orders;
    }

    /// <summary>
    /// Gets all SL/TP orders for a specific symbol
    /// </summary>
    public IEnumerable<SLTPOrder> GetBySymbolId(SymbolId symbolId)
    {
        var orders = new List<SLTPOrder>(_orders.Count);
        foreach (var kvp in _orders.Values)
        {
            if (kvp.SymbolId == symbolId) orders.Add(kvp);
        }
        return orders;
    }

    /// <summary>
    /// Checks if an order exists
    /// </summary>
    public bool Exists(TicketId orderId)
    {
        return _orders.ContainsKey(orderId);
    }

    /// <summary>
    /// Clears all orders
    /// </summary>
    public void Clear()
    {
        _orders.Clear();
    }
}
