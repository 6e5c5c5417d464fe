/*
 * Names one SLTP order by its ticket Id and AccountId so that it can be looked up.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class GetSLTPOrderRequest
    {
        public AccountId AccountId { get; set; }
        public TicketId Id { get; set; }
    }
}
