/*
 * Names one SLTP order by its ticket Id and AccountId so that it can be deleted.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class DeleteSLTPOrderRequest
    {
        public AccountId AccountId { get; set; }
        public TicketId Id { get; set; }
    }
}
