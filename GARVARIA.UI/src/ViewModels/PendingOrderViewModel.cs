/*
 * Shows one pending order as display text for the trade panel's grid. The constructor fixes the
 * order's identity fields and then calls Update, which also reformats the row when the order
 * changes later. The price digits come from the client's cached symbol, or are 5 when there is no
 * client or the symbol is not cached.
 */
using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// One row of the trade panel's pending-orders grid.
    /// </summary>
    public partial class PendingOrderViewModel : ObservableObject
    {
        /// <summary>
        /// Kept as preformatted text, with "-" standing for no value.
        /// </summary>
        [ObservableProperty] private string _volume = "0.00";
        [ObservableProperty] private string _price = "-";
        [ObservableProperty] private string _stopLoss = "-";
        [ObservableProperty] private string _takeProfit = "-";
        [ObservableProperty] private string _comment = "-";

        public PendingOrderViewModel(PendingOrder order)
        {
            Ticket = order.Id;
            Symbol = order.SymbolName ?? string.Empty;
            SymbolId = order.SymbolId;
            PendingType = order.Type;
            CreatedAt = order.DateTime;
            Update(order);
        }

        public TicketId Ticket { get; }
        public string Symbol { get; }
        public SymbolId SymbolId { get; }
        public EnPendingType PendingType { get; }
        public DateTime CreatedAt { get; }
        public int SymbolDigits { get; private set; } = 5;

        public bool IsBuy => PendingType is EnPendingType.BuyLimit or EnPendingType.BuyStop;

        /// <summary>"Buy Limit", "Sell Limit", "Buy Stop" or "Sell Stop".</summary>
        public string Type => PendingType switch
        {
            EnPendingType.BuyLimit => "Buy Limit",
            EnPendingType.SellLimit => "Sell Limit",
            EnPendingType.BuyStop => "Buy Stop",
            EnPendingType.SellStop => "Sell Stop",
            _ => PendingType.ToString()
        };

        public string OrderTypeDescription => Type;
        public string TypeColor => IsBuy ? "#1E88E5" : "#E53935";
        /// <summary>
        /// Formatted on each read; RefreshTime raises this property again when the time format
        /// changes.
        /// </summary>
        public string Time => TimeFormatService.Format(CreatedAt);

        /// <summary>Re-reads the time in the current format.</summary>
        public void RefreshTime() => OnPropertyChanged(nameof(Time));

        /// <summary>Copies the order's amount, prices and comment onto the row.</summary>
        public void Update(PendingOrder order)
        {
            // For example, with 3 digits, a price of 150.1234 shows as "150.123".
            int digits = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData
                .GetCachedSymbol(order.SymbolId)?.Digits ?? 5;
            SymbolDigits = digits;
            Volume = order.Amount.ToString("F2");
            Price = order.Price.ToString($"F{digits}");
            // A null or zero level shows as "-".
            StopLoss = order.StopLoss is > 0 ? order.StopLoss.Value.ToString($"F{digits}") : "-";
            TakeProfit = order.TakeProfit is > 0 ? order.TakeProfit.Value.ToString($"F{digits}") : "-";
            Comment = string.IsNullOrEmpty(order.Comment) ? "-" : order.Comment;
        }
    }
}
