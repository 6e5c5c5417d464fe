/*
 * Declares one store for three order kinds: market, pending and SLTP. Each kind has its own add,
 * update, remove, get and get-all methods keyed by ulong id, while a single Clear takes no kind.
 */
using BriveTra.Core.Models.Trading.Orders;

namespace BriveTra.Core.Interfaces.Repositories
{
    /// <summary>
    /// Interface for order repository (Market, Pending, SLTP orders).
    /// </summary>
    public interface IOrderRepository
    {
        void AddMarketOrder(MarketOrder order);

        void AddPendingOrder(PendingOrder order);

        void AddSLTPOrder(SLTPOrder order);

        void UpdateMarketOrder(MarketOrder order);

        void UpdatePendingOrder(PendingOrder order);

        void UpdateSLTPOrder(SLTPOrder order);

        /// <summary>
        /// Removal is per kind, so the caller must know which kind an id belongs to; each Remove
        /// reports a bool.
        /// </summary>
        bool RemoveMarketOrder(ulong orderId);

        bool RemovePendingOrder(ulong orderId);

        bool RemoveSLTPOrder(ulong orderId);

        MarketOrder GetMarketOrder(ulong orderId);

        PendingOrder GetPendingOrder(ulong orderId);

        SLTPOrder GetSLTPOrder(ulong orderId);

        System.Collections.Generic.IEnumerable<MarketOrder> GetAllMarketOrders();

        System.Collections.Generic.IEnumerable<PendingOrder> GetAllPendingOrders();

        System.Collections.Generic.IEnumerable<SLTPOrder> GetAllSLTPOrders();

        void Clear();
    }
}
