/*
 * Builds the display form of one SL/TP order for the trade panel. Every column is fixed in the
 * constructor except the stop loss, take profit and modified time, which stay observable. Prices
 * are formatted with the symbol's digits, which are read from the market data cache.
 */
using System;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// One SL/TP order (the server keeps one per position) as the trade panel lists it.
    /// </summary>
    public partial class SLTPOrderViewModel : ObservableObject
    {
        [ObservableProperty] private TicketId _positionTicket;
        [ObservableProperty] private string _stopLoss = "-";
        [ObservableProperty] private string _takeProfit = "-";
        [ObservableProperty] private string _createdTime = string.Empty;
        [ObservableProperty] private string _modifiedTime = string.Empty;

        public SLTPOrderViewModel(SLTPOrder order)
        {
            Ticket = order.Id;
            Symbol = order.SymbolName ?? string.Empty;
            SymbolId = order.SymbolId;
            // With no client, or with the symbol not in the cache, prices use 5 decimals.
            SymbolDigits = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData
                .GetCachedSymbol(order.SymbolId)?.Digits ?? 5;
            Volume = order.Amount.ToString("F2");
            // The backing fields are assigned directly, so building the row raises no change
            // notifications.
            _positionTicket = order.PositionId;
            // A missing, zero or negative level shows "-". A stop loss of 1.2345 with 5 digits
            // shows "1.23450".
            _stopLoss = order.StopLoss is > 0 ? order.StopLoss.Value.ToString($"F{SymbolDigits}") : "-";
            _takeProfit = order.TakeProfit is > 0 ? order.TakeProfit.Value.ToString($"F{SymbolDigits}") : "-";
            _createdTime = order.DateTime.ToString("dd.MM.yyyy HH:mm:ss");
        }

        public TicketId Ticket { get; }
        public string Symbol { get; }
        public SymbolId SymbolId { get; }
        public int SymbolDigits { get; }
        public string Volume { get; }

        /// <summary>Stamps the local time of the last change.</summary>
        public void SetModifyTime() => ModifiedTime = TimeFormatService.Format(DateTime.Now);
    }
}
