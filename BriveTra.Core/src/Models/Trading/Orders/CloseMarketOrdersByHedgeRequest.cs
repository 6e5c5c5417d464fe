/*
 * Request data to close Amount across two positions on one account. No validation is done in this
 * type.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class CloseMarketOrdersByHedgeRequest
    {
        public AccountId AccountId { get; set; }
        public double Amount { get; set; }
        public TicketId FirstPositionId { get; set; }
        public TicketId SecondPositionId { get; set; }
    }
}
