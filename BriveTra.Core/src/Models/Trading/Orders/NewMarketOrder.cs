/*
 * Data holder for a newly opened market order. It carries ownership, ticket, side, status, amount,
 * symbol, open price, the related position, reference quotes and the initiator.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public class NewMarketOrder
    {
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public TicketId Id { get; set; }
        public EnSideType Side { get; set; }
        public EnStatusType Status { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double? OpenPrice { get; set; }
        public TicketId? PositionId { get; set; }
        public string Comment { get; set; }
        public double ReferenceSymbolBid { get; set; }
        public double ReferenceSymbolAsk { get; set; }
        public ulong? TransactionInitiatorId { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string TransactionInitiatorIP { get; set; } = string.Empty;
        public DateTime DateTime { get; set; }
    }
}
