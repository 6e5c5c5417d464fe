/*
 * Groups active market, SLTP and pending orders into three lists. Each list starts empty, so
 * callers can add to it or enumerate it without a null check.
 */
#nullable disable
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public class ActiveOrderModel
    {
        public List<MarketOrder> MarketOrders { get; set; } = new List<MarketOrder>();

        public List<SLTPOrder> SLTPOrders { get; set; } = new List<SLTPOrder>();

        public List<PendingOrder> PendingOrders { get; set; } = new List<PendingOrder>();
    }
}
