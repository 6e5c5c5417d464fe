/*
 * Keeps one process-wide record of the active chart's symbol, timeframe period and display label,
 * and raises Changed when they change. Refresh first asks the MDI service for the active chart's
 * symbol and falls back to the legacy tab service. It then subscribes to the active window's view
 * model, so symbol or timeframe edits arrive without another window switch. Updates end in Apply,
 * which derives the labels, ignores unchanged values and raises Changed on the UI thread. Refresh
 * always unhooks before it hooks again, so the previous chart's model stops feeding the tracker.
 */
using System;
using Avalonia.Threading;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed partial class ActiveChartTracker
    {
        /// <summary>
        /// Lazy creation means the constructor, and with it the first Refresh, runs on whichever
        /// thread first reads Instance.
        /// </summary>
        private static readonly Lazy<ActiveChartTracker> _lazy = new(() => new ActiveChartTracker());
        public static ActiveChartTracker Instance => _lazy.Value;

        public string CurrentSymbol { get; private set; } = string.Empty;
        public string CurrentTimeframeLabel { get; private set; } = string.Empty;
        public string CurrentLabel { get; private set; } = string.Empty;
        public int CurrentTimeframePeriod { get; private set; }

        private GARVARIA.UI.ViewModels.ChartTabViewModel? _legacyVm;
        private GARVARIA.UI.Chart.StockChartViewModel? _stockVm;

        public event EventHandler? Changed;

        private ActiveChartTracker()
        {
            try
            {
                // If this subscription throws, the tracker changes only through explicit Refresh
                // calls or events from a hooked view model.
                MdiChartService.Instance.ActiveWindowChanged += (_, _) => Refresh();
            }
            catch (Exception) { }

            Refresh();
        }

        public void Refresh()
        {
            try
            {
                // Dropping the old subscriptions first stops a chart that is no longer active from
                // writing its values over the new one.
                UnhookCurrentVm();

                var info = MdiChartService.Instance.GetActiveChartSymbolInfo();
                string sym;
                int tf;
                if (info.HasValue && !string.IsNullOrEmpty(info.Value.SymbolName))
                {
                    sym = info.Value.SymbolName;
                    tf = info.Value.Timeframe;
                }
                else
                {
                    var legacy = ChartTabService.Instance.GetActiveChartTab();
                    if (legacy != null && !string.IsNullOrEmpty(legacy.SymbolName))
                    {
                        sym = legacy.SymbolName;
                        tf = legacy.Timeframe;
                    }
                    else
                    {
                        // When neither source has a chart, the tracker is cleared and stays
                        // unhooked.
                        Apply(string.Empty, 0);
                        return;
                    }
                }

                // Hooks whatever window the MDI service reports as active, even when the symbol
                // came from the legacy tab service.
                HookActiveVm();

                Apply(sym, tf);
            }
            catch (Exception)
            {
                Apply(string.Empty, 0);
            }
        }

        private void HookActiveVm()
        {
            try
            {
                var win = MdiChartService.Instance.GetActiveWindow();
                if (win == null) return;

                bool hookedLegacy = false;
                HookLegacyVm(win.Content, ref hookedLegacy);
                // The legacy hook gets the first chance, and the stock chart view is tried only
                // when it reports nothing hooked. The stock model needs two handlers because
                // timeframe changes arrive through OnTimeframeChanged and symbol changes through
                // PropertyChanged.
                if (!hookedLegacy && win.Content is StockChartView sv && sv.DataContext is StockChartViewModel modern)
                {
                    _stockVm = modern;
                    modern.OnTimeframeChanged += OnStockTimeframeChanged;
                    modern.PropertyChanged += OnStockPropertyChanged;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The legacy ChartView's tab view model (ActiveChartTracker.ChartView.cs, built with the legacy chart).
        /// </summary>
        partial void HookLegacyVm(object? content, ref bool hooked);

        private void UnhookCurrentVm()
        {
            try
            {
                if (_legacyVm != null)
                {
                    _legacyVm.PropertyChanged -= OnLegacyPropertyChanged;
                    _legacyVm = null;
                }
                if (_stockVm != null)
                {
                    _stockVm.OnTimeframeChanged -= OnStockTimeframeChanged;
                    _stockVm.PropertyChanged -= OnStockPropertyChanged;
                    _stockVm = null;
                }
            }
            catch { }
        }

        private void OnLegacyPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ChartTabViewModel.Timeframe)
                && e.PropertyName != nameof(ChartTabViewModel.SymbolName)) return;
            if (_legacyVm == null) return;
            Apply(_legacyVm.SymbolName ?? string.Empty, _legacyVm.Timeframe);
        }

        private void OnStockPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only symbol changes are handled here; period changes come through
            // OnStockTimeframeChanged with the new value.
            if (e.PropertyName != nameof(StockChartViewModel.Symbol)) return;
            if (_stockVm == null) return;
            Apply(_stockVm.Symbol ?? string.Empty, _stockVm.CurrentPeriod);
        }

        private void OnStockTimeframeChanged(int newPeriod)
        {
            if (_stockVm == null) return;
            Apply(_stockVm.Symbol ?? string.Empty, newPeriod);
        }

        private void Apply(string symbol, int timeframePeriod)
        {
            // Example: symbol "ABC" with period 0 gives an empty timeframe label and label "ABC".
            // An empty symbol gives an empty label whatever the period. A positive period adds its
            // registry label after a middle dot.
            string tfLabel = timeframePeriod > 0 ? TimeframeRegistry.GetLabel(timeframePeriod) : string.Empty;
            string label = string.IsNullOrEmpty(symbol)
                ? string.Empty
                : string.IsNullOrEmpty(tfLabel) ? symbol : $"{symbol} · {tfLabel}";

            // A Refresh that finds the same symbol and period raises no event.
            if (symbol == CurrentSymbol && timeframePeriod == CurrentTimeframePeriod && label == CurrentLabel)
                return;

            CurrentSymbol = symbol;
            CurrentTimeframePeriod = timeframePeriod;
            CurrentTimeframeLabel = tfLabel;
            CurrentLabel = label;

            try
            {
                // Handlers run at once when already on the UI thread and are queued otherwise, so
                // subscribers always run on the UI thread.
                if (Dispatcher.UIThread.CheckAccess())
                    Changed?.Invoke(this, EventArgs.Empty);
                else
                    Dispatcher.UIThread.Post(() => Changed?.Invoke(this, EventArgs.Empty));
            }
            catch { }
        }
    }
}
