/*
 * Request data to close Amount of the position named by PositionId on one account, with an
 * optional comment.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class CloseMarketOrderRequest
    {
        public AccountId AccountId { get; set; }
        public double Amount { get; set; }
        public TicketId PositionId { get; set; }
        public string Comment { get; set; }
    }
}
