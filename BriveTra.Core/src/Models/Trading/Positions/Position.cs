/*
 * Models an open position with live price and profit that can be changed through update methods.
 * It also defines two event wrappers: PositionEvent carries a full Position with a WebSocketId,
 * and PositionEventSummary carries only a ulong value with its owner and subscription type.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Positions
{
    public sealed class Position
    {
        public TicketId Id { get; set; }
        public AccountId AccountId { get; set; }
        public ClientId ClientId { get; set; }
        public DateTime DateTime { get; set; }
        public EnSideType Side { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public double OpenPrice { get; set; }
        /// <summary>
        /// Stays null until UpdateCurrentPrice runs or a value is assigned directly.
        /// </summary>
        public double? CurrentPrice { get; set; }
        public double OpenCommissionValue { get; set; }
        public double CloseCommissionValue { get; set; }
        public double Interest { get; set; }
        public double ProfitLoss { get; set; }
        public string Comment { get; set; }
        public bool Frozen { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }
        public double UsedMargin { get; set; }
        public int SymbolDigits { get; set; }
        public DateTime LastUpdateTime { get; set; }

        /// <summary>
        /// New instances start as Open.
        /// </summary>
        public EnPositionStatus Status { get; set; } = EnPositionStatus.Open;
        public string SymbolName { get; set; } = string.Empty;

        /// <summary>
        /// Stamps LastUpdateTime with the UTC clock. Assigning CurrentPrice directly does not
        /// update the timestamp.
        /// </summary>
        public void UpdateCurrentPrice(double currentPrice)
        {
            CurrentPrice = currentPrice;
            LastUpdateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Like UpdateCurrentPrice, this stamps LastUpdateTime, whereas setting ProfitLoss directly
        /// leaves the timestamp unchanged.
        /// </summary>
        public void UpdateProfitLoss(double profitLoss)
        {
            ProfitLoss = profitLoss;
            LastUpdateTime = DateTime.UtcNow;
        }
    }

    public class PositionEvent
    {
        public EnEventType? EventType { get; set; }
        public Position Value { get; set; }
        public string WebSocketId { get; set; }
    }

    /// <summary>
    /// Unlike PositionEvent, Value here is a ulong, not a Position.
    /// </summary>
    public class PositionEventSummary
    {
        public EnEventType? EventType { get; set; }
        public ulong EventOwner { get; set; }
        public int SubscriptionType { get; set; }

        public ulong Value { get; set; }
    }
}
