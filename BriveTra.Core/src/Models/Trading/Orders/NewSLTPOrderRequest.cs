/*
 * Request to set stop-loss and take-profit levels on a position for Amount. Either level may be
 * null.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class NewSLTPOrderRequest
    {
        public AccountId AccountId { get; set; }
        public TicketId PositionId { get; set; }
        public double Amount { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
    }
}
