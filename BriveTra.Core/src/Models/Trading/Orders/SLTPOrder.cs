/*
 * Data holder for a stop-loss/take-profit order tied to a position through PositionId. Either
 * level may be null.
 */
#nullable disable
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using System;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class SLTPOrder
    {
        public TicketId Id { get; set; }
        public EnSideType Side { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public DateTime DateTime { get; set; }
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public TicketId PositionId { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string SymbolName { get; set; } = string.Empty;
    }
}
