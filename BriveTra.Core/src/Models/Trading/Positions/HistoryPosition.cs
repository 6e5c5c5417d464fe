/*
 * Builds one closed-position row from a pair of account history records, one for the open and one
 * for the close. The open record supplies the price, side, symbol and open time. The close record
 * supplies the ticket, closed amount, close price and time, interest and profit. Commission
 * combines the two records, and close values override open values for comment and protection
 * levels.
 */
#nullable disable
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Positions;

namespace BriveTra.Core.Models.Trading.Positions
{
    public sealed class HistoryPosition
    {
        public ulong Id { get; set; }
        public ulong OpenId { get; set; }
        public DateTime OpenTime { get; set; }
        public double OpenPrice { get; set; }
        public EnSideType Side { get; set; }
        public double Amount { get; set; }
        public SymbolId SymbolId { get; set; }
        public string SymbolName { get; set; } = string.Empty;
        public DateTime? CloseTime { get; set; }
        public double? ClosePrice { get; set; }
        public double Commission { get; set; }
        public double Interest { get; set; }
        public double ProfitLoss { get; set; }
        public string Comment { get; set; }
        public double? StopLoss { get; set; }
        public double? TakeProfit { get; set; }

        /// <summary>
        /// Fails fast with ValidationException before any property is assigned if the open record
        /// lacks a price, side or symbol, or has a zero amount.
        /// </summary>
        public HistoryPosition(History.AccountHistory openValue, History.AccountHistory closeValue)
        {
            if (openValue.OpenPrice == null)
                throw new ValidationException("OpenPrice is required.");

            if (openValue.Side == null)
                throw new ValidationException("Side is required.");

            if (openValue.SymbolId == null)
                throw new ValidationException("SymbolId is required.");

            // This check also keeps the per-unit commission division below from having a zero
            // divisor.
            if (openValue.Amount == 0)
                throw new ValidationException("Open amount cannot be zero.");

            // Id and Amount come from the close record, so for a partial close Amount is the
            // quantity closed, not the quantity opened.
            Id = closeValue.Ticket;
            OpenId = openValue.Ticket;
            OpenTime = openValue.DateTime;
            OpenPrice = (double)openValue.OpenPrice;
            Side = (EnSideType)openValue.Side;
            Amount = closeValue.Amount;
            SymbolId = (SymbolId)openValue.SymbolId;
            SymbolName = openValue.SymbolName ?? "";

            CloseTime = closeValue.DateTime;
            ClosePrice = closeValue.ClosePrice;
            // Only the open commission is divided: it is spread per unit of opened amount, scaled by
            // the closed amount, then the close commission is added. Close 3 with open 10 over
            // amount 5, closing 1 unit, gives 3 + 2 = 5.
            Commission = (closeValue.Commission ?? 0) + (openValue.PositionOpenCommission ?? 0) / openValue.Amount * closeValue.Amount;
            // Interest and ProfitLoss are read only from the close record, with null becoming 0.
            Interest = closeValue.Intereset ?? 0;
            ProfitLoss = closeValue.ProfitLoss ?? 0;

            // The close record wins, and the open record fills in only where the close value is
            // null. For example, a close StopLoss of null with an open StopLoss of 1.2 gives 1.2.
            Comment = closeValue.Comment ?? openValue.Comment;
            StopLoss = closeValue.StopLoss ?? openValue.StopLoss;
            TakeProfit = closeValue.TakeProfit ?? openValue.TakeProfit;
        }
    }
}
