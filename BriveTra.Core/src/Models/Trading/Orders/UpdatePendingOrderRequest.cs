/*
 * Request data to change the price, amount, protection levels and comment of the pending order
 * named by Id on one account.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class UpdatePendingOrderRequest
    {
        public TicketId Id { get; set; }
        public AccountId AccountId { get; set; }
        public double Price { get; set; }
        public double Amount { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public string Comment { get; set; }
    }
}
