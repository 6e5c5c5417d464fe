/*
 * Request data to change the amount and the stop-loss and take-profit levels of the SLTP order
 * named by Id.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class UpdateSLTPOrderRequest
    {
        public TicketId Id { get; set; }
        public AccountId AccountId { get; set; }
        public double Amount { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
    }
}
