/*
 * Data holder for a pending order as stored. It includes its type, target price, optional
 * protection levels and the symbol name.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class PendingOrder
    {
        public TicketId Id { get; set; }
        public EnSideType Side { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double Price { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public DateTime DateTime { get; set; }
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public string Comment { get; set; }
        public EnPendingType Type { get; set; }
        /// <summary>
        /// Starts as an empty string, so the symbol name is not null unless null is assigned.
        /// </summary>
        public string SymbolName { get; set; } = string.Empty;
    }
}
