/*
 * Holds pending orders in memory, keyed by ticket id, in a concurrent dictionary so callers on
 * different threads can add, replace, remove and query without their own locking. Add keeps the
 * first order stored for an id, Update replaces only an order that is already present, and
 * AddOrUpdate always overwrites. The account and symbol queries scan every stored order and copy
 * the matches into a new list.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.PendingOrders;

public sealed class PendingOrderRepository
{
    private readonly ConcurrentDictionary<TicketId, PendingOrder> _orders = new();

    public int Count => _orders.Count;

    public void Add(PendingOrder order)
    {
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // TryAdd returns false for an id that is already stored; that result is ignored, so the
        // earlier order stays and the new one is dropped without notice.
        _orders.TryAdd(order.Id, order);
    }

    public void Update(PendingOrder order)
    {
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // Only replaces an existing entry; an unknown id is dropped. The write only succeeds while
        // the entry is still present, so a concurrent Remove cannot be undone.
        while (_orders.TryGetValue(order.Id, out var existing))
        {
            if (_orders.TryUpdate(order.Id, order, existing))
                break;
        }
    }

    public void AddOrUpdate(PendingOrder order)
    {
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // The indexer inserts or overwrites in one step, so the last writer for an id wins.
        _orders[order.Id] = order;
    }

    public bool Remove(TicketId orderId)
    {
        return _orders.TryRemove(orderId, out _);
    }

    public PendingOrder? Get(TicketId orderId)
    {
        _orders.TryGetValue(orderId, out var order);
        // Null when the id is not stored.
        return order;
    }

    public IEnumerable<PendingOrder> GetAll()
    {
        // These are the values as read at this call, so orders added or removed afterwards do not
        // show up in them.
        return _orders.Values;
    }

    public IEnumerable<PendingOrder> GetByAccountId(AccountId accountId)
    {
        // The capacity is the whole store's size, an upper bound on the matches, so the list never
        // grows during the single pass; the returned list is detached from later changes.
        var result = new List<PendingOrder>(_orders.Count);
        foreach (var order in _orders.Values)
        {
            if (order.AccountId.Equals(accountId))
            {
                result.Add(order);
            }
        }

        return result;
    }

    public IEnumerable<PendingOrder> GetBySymbolId(SymbolId symbolId)
    {
        var result = new List<PendingOrder>(_orders.Count);
        foreach (var order in _orders.Values)
        {
            if (order.SymbolId == symbolId)
            {
                result.Add(order);
            }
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
}
