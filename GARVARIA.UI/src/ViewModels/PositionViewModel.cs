/*
 * Holds one server position as display text for the trade panel's grid. The constructor writes the
 * backing fields directly, so no change notifications or partial hooks fire while the row is being
 * built. Lots, ChangePercent and MarketValue are worked out again on each read by parsing the
 * display strings back with the invariant culture. Whenever CurrentPrice or an SL/TP value
 * changes, UpdateProgressInfo raises every derived property at once.
 */
using System;
using System.Globalization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// One row of the trade panel's positions grid: the server's position, formatted for display
    /// and kept live by the panel (ticks, position events, SL/TP events).
    /// </summary>
    public partial class PositionViewModel : ObservableObject
    {
        /// <summary>
        /// Profit and Buy share the blue, and Loss and Sell share the red.
        /// </summary>
        private const string ColorProfit = "#1E88E5";
        private const string ColorLoss = "#E53935";
        private const string ColorBuy = "#1E88E5";
        private const string ColorSell = "#E53935";

        [ObservableProperty] private string _volume = "0.00";
        [ObservableProperty] private string _openPrice = "-";
        /// <summary>
        /// The open price as a number; it is the base for ChangePercent, the fallback price in
        /// MarketValue, and the order window's EntryPrice.
        /// </summary>
        [ObservableProperty] private double _price;
        [ObservableProperty] private string _currentPrice = "-";
        [ObservableProperty] private string _profit = "0.00";
        [ObservableProperty] private double _profitValue;
        [ObservableProperty] private string _profitColor = ColorProfit;
        [ObservableProperty] private string _commission = "0.00";
        [ObservableProperty] private string _interest = "0.00";
        [ObservableProperty] private string _comment = "-";
        [ObservableProperty] private double? _stopLoss;
        [ObservableProperty] private double? _takeProfit;
        /// <summary>
        /// HasStopLoss and HasTakeProfit read these Value fields, not the plain StopLoss and
        /// TakeProfit.
        /// </summary>
        [ObservableProperty] private double? _stopLossValue;
        [ObservableProperty] private double? _takeProfitValue;
        [ObservableProperty] private string _stopLossDisplay = "-";
        [ObservableProperty] private string _takeProfitDisplay = "-";
        [ObservableProperty] private bool _hasAlarm;
        [ObservableProperty] private bool _hasSLTP;
        [ObservableProperty] private bool _isAdvanced;
        [ObservableProperty] private EnSLStatus _sLStatus = EnSLStatus.None;
        [ObservableProperty] private bool _trailingActive;
        [ObservableProperty] private int _trailingPoints;
        [ObservableProperty] private double _riskMoney;

        public PositionViewModel(Position position)
        {
            Ticket = position.Id;
            Symbol = position.SymbolName ?? string.Empty;
            SymbolId = position.SymbolId;
            // Falls back to 5 digits when the position reports none.
            SymbolDigits = position.SymbolDigits > 0 ? position.SymbolDigits : 5;
            IsBuy = position.Side == EnSideType.Buy;
            OpenTime = position.DateTime;
            ProfitCurrency = "USD";

            // These assignments go to the fields, not the setters, so no change events fire during
            // construction.
            _volume = position.Amount.ToString("F2");
            _price = position.OpenPrice;
            _openPrice = position.OpenPrice.ToString($"F{SymbolDigits}");
            _currentPrice = position.CurrentPrice?.ToString($"F{SymbolDigits}") ?? "-";
            _profitValue = position.ProfitLoss;
            _profit = position.ProfitLoss.ToString("F2");
            _profitColor = position.ProfitLoss >= 0 ? ColorProfit : ColorLoss;
            _commission = position.OpenCommissionValue.ToString("F2");
            _interest = position.Interest.ToString("F2");
            _comment = string.IsNullOrEmpty(position.Comment) ? "-" : position.Comment;
            if (position.StopLoss is > 0)
            {
                _stopLoss = _stopLossValue = position.StopLoss;
                _stopLossDisplay = position.StopLoss.Value.ToString($"F{SymbolDigits}");
            }
            if (position.TakeProfit is > 0)
            {
                _takeProfit = _takeProfitValue = position.TakeProfit;
                _takeProfitDisplay = position.TakeProfit.Value.ToString($"F{SymbolDigits}");
            }
            // Computed last because HasStopLoss and HasTakeProfit read the levels stored just
            // above.
            _hasSLTP = HasStopLoss || HasTakeProfit;
        }

        public TicketId Ticket { get; }
        public TicketId TicketNumber => Ticket;
        public string Symbol { get; }
        public SymbolId SymbolId { get; }
        public int SymbolDigits { get; }
        public bool IsBuy { get; }
        public DateTime OpenTime { get; }
        public string ProfitCurrency { get; set; }

        public string Type => IsBuy ? "Buy" : "Sell";
        public string TypeColor => IsBuy ? ColorBuy : ColorSell;
        public string Time => TimeFormatService.Format(OpenTime);

        /// <summary>The volume as a number (lots).</summary>
        public double Lots => ParseNumber(Volume);

        public bool HasStopLoss => StopLossValue is > 0;
        public bool HasTakeProfit => TakeProfitValue is > 0;
        public string StopLossCellBackground => HasStopLoss ? "#1AE53935" : "Transparent";
        public string TakeProfitCellBackground => HasTakeProfit ? "#1A43A047" : "Transparent";

        /// <summary>
        /// Change from the open price to the current price, in percent of the open price.
        /// </summary>
        public string ChangePercent
        {
            get
            {
                double current = ParseNumber(CurrentPrice);
                // Shows "-" until both prices are known; for example, an open price of 1.2000 and
                // a current "1.2120" give "+1.00%".
                if (Price <= 0 || current <= 0) return "-";
                double change = (current - Price) / Price * 100.0;
                return change.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";
            }
        }

        public string ChangePercentColor => ParseNumber(CurrentPrice) >= Price ? ColorProfit : ColorLoss;

        /// <summary>Volume times the symbol's contract size times the current price (the open price until a quote arrives).</summary>
        public string MarketValue
        {
            get
            {
                double current = ParseNumber(CurrentPrice);
                // The contract size is 1 when the symbol repository has no entry; for example, 0.5
                // lots with a contract size of 100000 at 1.1 gives "55000.00".
                double contractSize = BriveTra.Trading.Symbols.SymbolRepository.Instance.Get(SymbolId)?.ContractSize ?? 1;
                return (Lots * contractSize * (current > 0 ? current : Price)).ToString("F2");
            }
        }

        /// <summary>
        /// Refreshes the values derived from the SL/TP levels, the prices and the time format (cell
        /// backgrounds, clear buttons, change, market value and time).
        /// </summary>
        public void UpdateProgressInfo()
        {
            // Called by the hooks below whenever a level or the current price changes, and can be
            // called from outside to refresh Time after a format change.
            OnPropertyChanged(nameof(HasStopLoss));
            OnPropertyChanged(nameof(HasTakeProfit));
            OnPropertyChanged(nameof(StopLossCellBackground));
            OnPropertyChanged(nameof(TakeProfitCellBackground));
            OnPropertyChanged(nameof(ChangePercent));
            OnPropertyChanged(nameof(ChangePercentColor));
            OnPropertyChanged(nameof(MarketValue));
            OnPropertyChanged(nameof(Time));
        }

        partial void OnStopLossValueChanged(double? value) => UpdateProgressInfo();
        partial void OnTakeProfitValueChanged(double? value) => UpdateProgressInfo();
        partial void OnCurrentPriceChanged(string value) => UpdateProgressInfo();
        /// <summary>
        /// Lots is parsed from Volume, so it has to be raised along with it.
        /// </summary>
        partial void OnVolumeChanged(string value) => OnPropertyChanged(nameof(Lots));

        private static double ParseNumber(string? text)
        {
            // "-", blank and unparsable text all give 0, which the getters above treat as no
            // value.
            if (string.IsNullOrWhiteSpace(text) || text == "-") return 0;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
