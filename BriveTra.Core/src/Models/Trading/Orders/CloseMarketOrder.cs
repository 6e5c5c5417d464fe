/*
 * Holds the outcome of closing a market position: the amounts closed and left, the close and open
 * prices, reference quotes, related tickets and times. It has no logic of its own.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class CloseMarketOrder
    {
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public TicketId Id { get; set; }
        /// <summary>
        /// ClosedAmount and RemainingAmount are set independently, and nothing here checks how they
        /// relate.
        /// </summary>
        public double ClosedAmount { get; set; }
        public double RemainingAmount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double ClosePrice { get; set; }
        public double? OpenPrice { get; set; }
        public TicketId? PositionId { get; set; }
        public TicketId? ClosePositionId { get; set; }
        public string Comment { get; set; }
        public double ReferenceSymbolBid { get; set; }
        public double ReferenceSymbolAsk { get; set; }
        public long? TransactionInitiatorId { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime OpenPositionDateTime { get; set; }
        /// <summary>
        /// Status is a plain int here, not an enum.
        /// </summary>
        public int Status { get; set; }
    }
}
