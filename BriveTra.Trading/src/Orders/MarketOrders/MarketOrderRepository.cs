/*
 * Keeps market orders in memory, keyed by ticket id, in a concurrent dictionary so several threads
 * can read and write at once without outside locking. Callers add, replace or remove single orders
 * and read them back by id, all at once, or filtered by account or symbol. The two filters walk
 * every stored order, so their cost grows with the size of the whole store rather than with the
 * number of matches.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Orders.MarketOrders
{
    /// <summary>
    /// Provides thread-safe in-memory storage for market orders.
    /// </summary>
    public sealed class MarketOrderRepository
    {
        private readonly ConcurrentDictionary<TicketId, MarketOrder> _orders;

        public MarketOrderRepository()
        {
            _orders = new ConcurrentDictionary<TicketId, MarketOrder>();
        }

        public int Count => _orders.Count;

        public void Add(MarketOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // TryAdd keeps the first order stored under an id: adding a second order with the same
            // id leaves the original in place and reports nothing, so use AddOrUpdate when the
            // newer copy must win.
            _orders.TryAdd(order.Id, order);
        }

        /// <summary>
        /// Replaces only an id already present; an unknown id is ignored. The write succeeds only
        /// while the entry is still present, so an entry removed by another thread is not added back.
        /// </summary>
        public void Update(MarketOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // If another thread replaces the entry between the read and TryUpdate, the compare
            // against existing fails and the loop rereads and tries again; once the id is gone the
            // loop ends.
            while (_orders.TryGetValue(order.Id, out var existing))
            {
                if (_orders.TryUpdate(order.Id, order, existing))
                {
                    break;
                }
            }
        }

        public void AddOrUpdate(MarketOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // The indexer inserts or overwrites without conditions, so when two threads write the
            // same id the last write wins.
            _orders[order.Id] = order;
        }

        public bool Remove(TicketId orderId)
        {
            return _orders.TryRemove(orderId, out _);
        }

        public MarketOrder? Get(TicketId orderId)
        {
            // On a miss TryGetValue leaves order at its default, so an unknown id returns null
            // instead of throwing.
            _orders.TryGetValue(orderId, out var order);
            return order;
        }

        public IEnumerable<MarketOrder> GetAll()
        {
            return _orders.Values;
        }

        public IEnumerable<MarketOrder> GetByAccountId(AccountId accountId)
        {
            // The capacity is sized to the whole store, an upper bound on matches, so the list
            // never grows while filling; a new list is returned on each call.
            var result = new List<MarketOrder>(_orders.Count);

            foreach (var order in _orders.Values)
            {
                if (order.AccountId.Equals(accountId))
                {
                    result.Add(order);
                }
            }

            return result;
        }

        public IEnumerable<MarketOrder> GetBySymbolId(SymbolId symbolId)
        {
            var result = new List<MarketOrder>(_orders.Count);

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
}
