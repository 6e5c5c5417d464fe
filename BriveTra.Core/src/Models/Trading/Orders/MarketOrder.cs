/*
 * Plain data holder for the full state of a market order. It covers ownership, ticket, action,
 * status, side, amount, symbol and prices, delivery details, reference quotes and the initiator.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Orders
{
    public sealed class MarketOrder
    {
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public TicketId Id { get; set; }
        public EnOrderActionType OrderAction { get; set; }
        public EnChatOrderStatus Status { get; set; }
        public EnSideType Side { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double Price { get; set; }
        public double? OpenPrice { get; set; }
        /// <summary>
        /// The nullable tickets here use null to mean no ticket is set, which is distinct from a
        /// TicketId of zero.
        /// </summary>
        public TicketId? TicketId { get; set; }
        public string DeliveryItems { get; set; }
        public string Comment { get; set; }
        public ulong? DepartmentId { get; set; }
        public EnDeliveryType DeliveryType { get; set; }
        public double ReferenceSymbolBid { get; set; }
        public double ReferenceSymbolAsk { get; set; }
        public ulong? TransactionInitiatorId { get; set; }
        /// <summary>
        /// Starts as an empty string, so it is null only if null is assigned explicitly.
        /// </summary>
        public string TransactionInitiatorIP { get; set; } = string.Empty;
        public DateTime DateTime { get; set; }
        public TicketId? DeliveryOpenTicket { get; set; }
    }
}
