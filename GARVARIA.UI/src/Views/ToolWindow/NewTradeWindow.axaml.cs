/*
 * Code-behind for a trade-entry window that follows one symbol and holds a tick chart beside an
 * order panel and a symbol-picker popup. The constructor seeds the view model with the symbol and
 * looked-up starting prices. On load the chart is initialized and the window subscribes to a daily
 * price tracker, whose updates are posted to the UI thread as new bid/ask values. A symbol change
 * on the view model repeats the chart initialization and the subscription, and closing the window
 * removes the handlers. Order buttons first move focus to commit pending field input and then hand
 * off to the view model, while the picker dims non-matching tree nodes and picks matches by Enter
 * or by selection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using Avalonia;
using Avalonia.Svg.Skia;
using System.Threading.Tasks;
using Avalonia.Threading;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views.ToolWindow
{
    public partial class NewTradeWindow : Window
    {
        /// <summary>
        /// Width the window shrinks to when the chart is hidden by a double-click; it also becomes
        /// the minimum width while collapsed.
        /// </summary>
        private const double CollapsedWindowWidth = 430;
        /// <summary>
        /// Longest gap between two qualifying left presses in the chart area that still counts as a
        /// double-click, compared against DateTime.Now differences.
        /// </summary>
        private const int DoubleClickThresholdMs = 500;
        private GridSplitter? _chartSplitter;
        public NewTradeWindowViewModel ViewModel { get; } = new NewTradeWindowViewModel();
        private bool _isChartVisible = true;
        /// <summary>
        /// Time of the previous qualifying left press. MinValue means no first click is pending, so
        /// the next press can never fall within the threshold.
        /// </summary>
        private DateTime _lastLeftClickTime = DateTime.MinValue;
        /// <summary>
        /// Width given back to the grid's first column when the chart is shown again.
        /// </summary>
        private GridLength _originalChartColumnWidth;
        /// <summary>
        /// Window width captured just before collapsing and restored on expanding.
        /// </summary>
        private double _originalWindowWidth;
        /// <summary>
        /// Kept so OnPriceUpdated can be detached from the same instance it was attached to, and so
        /// OnPriceUpdated can read price data from it.
        /// </summary>
        private DailyPriceTrackerService? _priceTrackerService;
        private SymbolId _symbolId;
        /// <summary>
        /// OnPriceUpdated compares incoming symbol names against this value with an exact,
        /// case-sensitive match.
        /// </summary>
        private string? _symbolName;
        /// <summary>
        /// When null, every chart initialization request returns without doing any work.
        /// </summary>
        private Ticks? _tickChart;

        /// <summary>
        /// Chains to the parameterless constructor first. The fields and view model are seeded only
        /// when the name is non-empty and the id is valid; otherwise the window starts with no
        /// symbol and the passed prices are ignored.
        /// </summary>
        public NewTradeWindow(string symbolName, SymbolId symbolId, double bidPrice, double askPrice) : this()
        {
            if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
            {
                _symbolName = symbolName;
                _symbolId = symbolId;
                ViewModel.SymbolName = symbolName;
                ViewModel.SymbolId = symbolId;

                // The caller's bid/ask and the view model's current digits are inputs to the
                // lookup. The window then uses the resolved triple, not the raw arguments.
                var (resolvedBid, resolvedAsk, resolvedDigits) = GARVARIA.UI.Services.MarketWatchPriceLookup.GetPrices(symbolName, symbolId, bidPrice, askPrice, ViewModel.PriceDigits);
                ViewModel.PriceDigits = resolvedDigits;
                ViewModel.BidPrice = resolvedBid;
                ViewModel.AskPrice = resolvedAsk;
            }
        }

        /// <summary>
        /// Shows exactly one of the two title-bar button groups: the mac group on macOS, and the
        /// Windows group on every other platform, Linux included. Any group that isn't found is
        /// skipped.
        /// </summary>
        private void ConfigurePlatformTitleBarButtons()
        {
            var macButtons = this.FindControl<StackPanel>("MacButtons");
            var winButtons = this.FindControl<StackPanel>("WinButtons");

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                if (macButtons is not null)
                {
                    macButtons.IsVisible = true;
                }
                if (winButtons is not null)
                {
                    winButtons.IsVisible = false;
                }
                return;
            }

            if (macButtons is not null)
            {
                macButtons.IsVisible = false;
            }
            if (winButtons is not null)
            {
                winButtons.IsVisible = true;
            }
        }

        /// <summary>
        /// Chart initialization is awaited before subscribing, so price updates raised while the
        /// chart loads are not seen by this window. The subscription happens even when no symbol
        /// was given.
        /// </summary>
        private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_symbolName))
            {
                await InitializeTickChartForSymbolAsync(_symbolName, _symbolId);
            }

            if (App.Services != null)
            {
                _priceTrackerService = App.Services.GetService<DailyPriceTrackerService>();
                if (_priceTrackerService != null)
                {
                    _priceTrackerService.OnPriceUpdated += OnPriceUpdated;
                }
            }
        }

        /// <summary>
        /// Detaches the tracker handler and the view-model handler so neither source keeps calling
        /// into a closed window, and asks the view model to stop its live ticks.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (_priceTrackerService != null)
            {
                _priceTrackerService.OnPriceUpdated -= OnPriceUpdated;
            }
            ViewModel.DetachLiveTicks();
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        /// <summary>
        /// Reads SymbolName and SymbolId rather than SelectedSymbol, so it acts only once both hold
        /// a non-empty name and a valid id. One symbol switch can raise several of these three
        /// notifications, so the chart reload and the resubscription can run more than once per
        /// switch.
        /// </summary>
        private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(NewTradeWindowViewModel.SelectedSymbol)
                && e.PropertyName != nameof(NewTradeWindowViewModel.SymbolName)
                && e.PropertyName != nameof(NewTradeWindowViewModel.SymbolId))
            {
                return;
            }

            var symbol = ViewModel.SymbolName;
            var symbolId = ViewModel.SymbolId;
            if (string.IsNullOrEmpty(symbol) || !symbolId.IsValid)
            {
                return;
            }

            _symbolName = symbol;
            _symbolId = symbolId;

            // The chart is reloaded only when it exists.
            if (_tickChart != null)
            {
                await InitializeTickChartForSymbolAsync(symbol, symbolId);
            }

            // Unsubscribing before resolving the service again keeps the handler from being
            // attached twice to the same instance.
            if (_priceTrackerService != null)
            {
                _priceTrackerService.OnPriceUpdated -= OnPriceUpdated;
            }
            if (App.Services != null)
            {
                _priceTrackerService = App.Services.GetService<DailyPriceTrackerService>();
                if (_priceTrackerService != null)
                {
                    _priceTrackerService.OnPriceUpdated += OnPriceUpdated;
                }
            }
        }

        /// <summary>
        /// Also rejects whitespace-only names, which the caller's IsNullOrEmpty check lets through.
        /// Any exception from the chart's own initialization stops here, so the async void callers
        /// never receive it.
        /// </summary>
        private async Task InitializeTickChartForSymbolAsync(string symbolName, SymbolId symbolId)
        {
            if (_tickChart == null || string.IsNullOrWhiteSpace(symbolName) || !symbolId.IsValid)
            {
                return;
            }
            try
            {
                await _tickChart.InitializeForSymbolAsync(symbolName, symbolId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// May be called off the UI thread. The price data is read at call time on the calling
        /// thread, and only the view-model update is posted to the UI thread.
        /// </summary>
        private void OnPriceUpdated(string symbol)
        {
            if (symbol != _symbolName || _priceTrackerService == null)
            {
                return;
            }

            var priceData = _priceTrackerService.GetPriceData(symbol);
            if (priceData == null)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                ViewModel.UpdatePrices(priceData.BidCurrent, priceData.AskCurrent);
            });
        }

        /// <summary>
        /// Detects a left double-click on the left half of the main grid to toggle the chart. For
        /// example, with presses at 0 ms and 350 ms, the second press is within 500 ms, so the
        /// chart toggles and the stamp resets. A third press at 600 ms then starts a new pair
        /// instead of toggling again.
        /// </summary>
        private void OnChartAreaPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            var windowPoint = e.GetPosition(_mainGrid);
            // A press at an X beyond half the grid width is ignored. If the grid is null, half the
            // window Width is used instead.
            if (windowPoint.X > (_mainGrid?.Bounds.Width ?? Width) / 2)
            {
                return;
            }

            // Walks up the Parent chain from the press source. Any NumericUpDown, TextBox,
            // ComboBox or Button on that chain cancels the gesture, so double-clicking into a
            // field doesn't collapse the chart.
            if (e.Source is Control source)
            {
                Control? current = source;
                while (current != null)
                {
                    if (current is NumericUpDown or TextBox or ComboBox or Button)
                    {
                        return;
                    }

                    current = current.Parent as Control;
                }
            }

            var now = DateTime.Now;
            if ((now - _lastLeftClickTime).TotalMilliseconds <= DoubleClickThresholdMs)
            {
                ToggleChartVisibility();
                // The reset makes a triple click count as one toggle, not two.
                _lastLeftClickTime = DateTime.MinValue;
                e.Handled = true;
                return;
            }

            _lastLeftClickTime = now;
        }

        /// <summary>
        /// Flips the flag, then shows or hides the chart container and the splitter. Column 0 and
        /// column 1 are set to zero width on collapse, and on expand they get back the stored width
        /// and Auto. The window width and minimum width are switched between the collapsed values
        /// and the stored width with a minimum of 760.
        /// </summary>
        private void ToggleChartVisibility()
        {
            _isChartVisible = !_isChartVisible;

            if (_tickChartContainer != null)
            {
                _tickChartContainer.IsVisible = _isChartVisible;
            }

            if (_chartSplitter != null)
            {
                _chartSplitter.IsVisible = _isChartVisible;
            }

            // The column changes need at least two column definitions; with fewer, only visibility
            // and window width change.
            if (_mainGrid != null && _mainGrid.ColumnDefinitions.Count >= 2)
            {
                _mainGrid.ColumnDefinitions[0].Width = _isChartVisible ? _originalChartColumnWidth : new GridLength(0);
                _mainGrid.ColumnDefinitions[1].Width = _isChartVisible ? GridLength.Auto : new GridLength(0);
            }

            if (_isChartVisible)
            {
                Width = _originalWindowWidth;
                MinWidth = 760;
                return;
            }

            // Captured before Width is changed, otherwise the collapsed value would be stored and
            // restored later.
            _originalWindowWidth = Width;
            Width = CollapsedWindowWidth;
            MinWidth = CollapsedWindowWidth;
        }

        /// <summary>
        /// Update prices in real-time
        /// </summary>
        public void UpdatePrices(double bidPrice, double askPrice)
        {
            // Same view-model method the tracker path uses, for callers that push prices directly.
            ViewModel.UpdatePrices(bidPrice, askPrice);
        }

        /// <summary>
        /// Each order button commits pending input first, so the view model acts on the values the
        /// user last typed.
        /// </summary>
        private async void OnSellButtonClick(object? sender, RoutedEventArgs e)
        {
            await CommitPendingInputAsync(sender);
            await ViewModel.OnSellButtonClickRequest();
        }

        private async void OnBuyButtonClick(object? sender, RoutedEventArgs e)
        {
            await CommitPendingInputAsync(sender);
            await ViewModel.OnBuyButtonClickRequest();
        }

        private async void OnPlaceButtonClick(object? sender, RoutedEventArgs e)
        {
            await CommitPendingInputAsync(sender);
            await ViewModel.OnPlaceButtonClickRequest();
        }

        private async void OnModifyButtonClick(object? sender, RoutedEventArgs e)
        {
            await CommitPendingInputAsync(sender);
            await ViewModel.OnModifyButtonClickRequest();
        }

        /// <summary>
        /// Moving focus to the clicked control takes it away from a field still being edited. The
        /// short delay then yields, so the UI loop can process that focus change before the view
        /// model reads values. A sender that isn't a Control gets only the shorter delay, with no
        /// focus change.
        /// </summary>
        private static async Task CommitPendingInputAsync(object? clickSender)
        {
            if (clickSender is Control c)
            {
                c.Focus();
                await Task.Delay(40);
                return;
            }

            await Task.Delay(25);
        }

        /// <summary>
        /// Clearing stop-loss or take-profit doesn't commit pending input first.
        /// </summary>
        private async void OnClearStopLossClick(object? sender, RoutedEventArgs e)
        {
            await ViewModel.ClearStopLoss();
        }

        private async void OnClearTakeProfitClick(object? sender, RoutedEventArgs e)
        {
            await ViewModel.ClearTakeProfit();
        }

        private async void OnCloseButtonClick(object? sender, RoutedEventArgs e)
        {
            await CommitPendingInputAsync(sender);
            // Close closes, whether or not SL/TP was edited; the window's Modify button sends those.
            await ViewModel.OnCloseButtonClickRequest();
        }

        /// <summary>
        /// A cleared (null) value is replaced with 0 and the handler returns. Setting Value raises
        /// ValueChanged again with 0, which then takes no action because 0 is not above 0. For
        /// market execution, a first step from 0 to a value up to 0.01 becomes an entry-relative
        /// stop below entry. Example: entry 1.2000, offset 1.2000 × 0.001 = 0.0012, stop 1.1988.
        /// </summary>
        private void OnMarketExecutionStopLossValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // If value was cleared/reset, set to 0 to show "N/A"
            if (sender is NumericUpDown updown)
            {
                if (e.NewValue == null)
                {
                    updown.Value = 0;
                    return;
                }
            }

            if (!ViewModel.IsMarketExecutionOrder)
            {
                return;
            }

            var current = e.NewValue ?? 0m;
            var previous = e.OldValue ?? 0m;

            if (previous == 0m && current > 0m && current <= 0.01m)
            {
                if (ViewModel.EntryPrice > 0)
                {
                    // The offset is 0.1% of the entry price, not a fixed pip amount.
                    var pipSize = ViewModel.EntryPrice * 0.001;
                    ViewModel.StopLoss = ViewModel.EntryPrice - pipSize;
                }
            }
        }

        /// <summary>
        /// Mirrors the stop-loss handler but places the target above entry. Example: entry 1.2000
        /// gives take-profit 1.2012.
        /// </summary>
        private void OnMarketExecutionTakeProfitValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // If value was cleared/reset, set to 0 to show "N/A"
            if (sender is NumericUpDown updown)
            {
                if (e.NewValue == null)
                {
                    updown.Value = 0;
                    return;
                }
            }

            if (!ViewModel.IsMarketExecutionOrder)
            {
                return;
            }

            var current = e.NewValue ?? 0m;
            var previous = e.OldValue ?? 0m;

            if (previous == 0m && current > 0m && current <= 0.01m)
            {
                if (ViewModel.EntryPrice > 0)
                {
                    var pipSize = ViewModel.EntryPrice * 0.001;
                    ViewModel.TakeProfit = ViewModel.EntryPrice + pipSize;
                }
            }
        }

        /// <summary>
        /// Shared handler for other numeric fields; it only turns a null value into 0.
        /// </summary>
        private void OnNumericFieldValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // When value is cleared (null), treat as 0 so label shows "N/A".
            if (sender is NumericUpDown updown && e.NewValue == null)
            {
                updown.Value = 0;
            }
        }

        /// <summary>
        /// Checks each typed character with the validator. The warning is set or cleared on every
        /// non-empty input, so a valid keystroke removes an earlier warning. The input itself is
        /// never blocked, because e.Handled is not set.
        /// </summary>
        private void OnVolumeTextInput(object? sender, TextInputEventArgs e)
        {
            var vm = DataContext as NewTradeWindowViewModel;
            if (vm == null)
            {
                return;
            }

            var incoming = e.Text;
            if (string.IsNullOrEmpty(incoming))
            {
                return;
            }

            bool hasInvalid = false;
            for (int i = 0; i < incoming.Length; i++)
            {
                if (VolumeInputValidator.IsInvalidChar(incoming[i]))
                {
                    hasInvalid = true;
                    break;
                }
            }

            vm.VolumeWarning = hasInvalid ? "Invalid volume — use digits only (e.g. 0.01)" : null;
        }

        /// <summary>
        /// Re-runs the view model's volume validation each time the field gains focus.
        /// </summary>
        private void OnVolumeGotFocus(object? sender, GotFocusEventArgs e)
        {
            var vm = DataContext as NewTradeWindowViewModel;
            if (vm != null)
            {
                vm.RevalidateVolume();
            }
        }

        /// <summary>
        /// A null value counts as 0. For the field tagged "Volume", a positive VolumeMaximum from
        /// the view model replaces the control's Maximum. A step that would pass the limit is
        /// dropped, not clamped. Example: 0.98 + 0.05 = 1.03 &gt; 1.00, so the value stays 0.98.
        /// </summary>
        private void OnFieldIncrementClick(object? sender, RoutedEventArgs e)
        {
            var field = FindSiblingNumericUpDown(sender as Control);
            if (field == null)
            {
                return;
            }

            var newValue = (field.Value ?? 0m) + field.Increment;
            var max = field.Maximum;
            if (field.Tag as string == "Volume")
            {
                var vm = DataContext as NewTradeWindowViewModel;
                if (vm != null && vm.VolumeMaximum > 0)
                {
                    max = (decimal)vm.VolumeMaximum;
                }
            }

            if (newValue <= max)
            {
                field.Value = newValue;
            }
        }

        /// <summary>
        /// Only the control's Minimum is checked, and a step below it is dropped rather than
        /// clamped.
        /// </summary>
        private void OnFieldDecrementClick(object? sender, RoutedEventArgs e)
        {
            var field = FindSiblingNumericUpDown(sender as Control);
            if (field == null)
            {
                return;
            }

            var newValue = (field.Value ?? 0m) - field.Increment;
            if (newValue >= field.Minimum)
            {
                field.Value = newValue;
            }
        }

        /// <summary>
        /// Starts at the sender's parent and walks up. A Grid with exactly one NumericUpDown child
        /// returns that control, and a grid with none lets the walk continue. With several, when
        /// the sender sits directly in a StackPanel, the field two columns left of that panel is
        /// chosen, e.g. arrows in column 4 select the field in column 2. If none matches, the
        /// result is null.
        /// </summary>
        private static NumericUpDown? FindSiblingNumericUpDown(Control? control)
        {
            if (control == null)
            {
                return null;
            }

            Control? current = control.Parent as Control;
            while (current != null)
            {
                if (current is Grid grid)
                {
                    var numericUpDowns = grid.Children.OfType<NumericUpDown>().ToList();
                    if (numericUpDowns.Count == 1)
                    {
                        return numericUpDowns[0];
                    }

                    if (numericUpDowns.Count > 1 && control.Parent is StackPanel arrowStack)
                    {
                        var arrowColumn = Grid.GetColumn(arrowStack);
                        return numericUpDowns.FirstOrDefault(n => Grid.GetColumn(n) == arrowColumn - 2);
                    }
                }

                current = current.Parent as Control;
            }

            return null;
        }

        /// <summary>
        /// Only a left press starts a window move from the title bar.
        /// </summary>
        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            BeginMoveDrag(e);
        }

        private void OnTitleBarMinimizeClick(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnTitleBarCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tries four choices in order. First, a random tradable leaf under forex-like folders of
        /// the shared tree. Next, the first SymbolsList entry whose symbol is in the majors list,
        /// in SymbolsList order rather than list order. Then a random six-character symbol, and
        /// last the first symbol. Any exception ends the attempt with nothing selected.
        /// </summary>
        private void TryAutoSelectRandomForexSymbol()
        {
            try
            {
                var random = new Random();

                // Symbol tree is hierarchical — descend into folders until we reach
                // tradable leaves (nodes with a non-null Symbol).
                var treeRoots = NewTradeWindowViewModel.SharedSymbolTree;
                if (treeRoots != null && treeRoots.Count > 0)
                {
                    var forexRoots = FindForexRoots(treeRoots).ToList();
                    var leaves = forexRoots
                        .SelectMany(root => CollectTradableLeaves(root))
                        .Where(n => n.Symbol != null)
                        .ToList();

                    if (leaves.Count > 0)
                    {
                        var pick = leaves[random.Next(leaves.Count)];
                        ViewModel.SelectedSymbol = pick.Symbol!;
                        return;
                    }
                }

                string[] majors = { "EURUSD", "GBPUSD", "USDJPY", "USDCHF", "AUDUSD", "USDCAD", "NZDUSD" };
                var major = ViewModel.SymbolsList.FirstOrDefault(s =>
                    majors.Contains(s.Symbol, StringComparer.OrdinalIgnoreCase));

                if (major != null)
                {
                    ViewModel.SelectedSymbol = major;
                    return;
                }

                var forexSymbols = ViewModel.SymbolsList.Where(s =>
                    !string.IsNullOrEmpty(s.Symbol) && s.Symbol.Length == 6).ToList();

                if (forexSymbols.Count > 0)
                {
                    var selected = forexSymbols[random.Next(forexSymbols.Count)];
                    ViewModel.SelectedSymbol = selected;
                    return;
                }

                if (ViewModel.SymbolsList.Count > 0)
                {
                    ViewModel.SelectedSymbol = ViewModel.SymbolsList[0];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Depth-first over folders only, skipping leaves. A folder whose name contains any keyword
        /// as a case-insensitive substring is yielded and not searched further. Any other folder is
        /// searched through its children.
        /// </summary>
        private static IEnumerable<SymbolPickerNode> FindForexRoots(IEnumerable<SymbolPickerNode> roots)
        {
            foreach (var r in roots)
            {
                if (!r.IsFolder)
                {
                    continue;
                }
                var name = r.Name ?? string.Empty;
                if (name.Contains("forex", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("fx", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("major", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("currency", StringComparison.OrdinalIgnoreCase))
                {
                    yield return r;
                    continue;
                }
                foreach (var nested in FindForexRoots(r.Children))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Recurses into subfolders and yields only leaves that allow trading and have a Symbol.
        /// </summary>
        private static IEnumerable<SymbolPickerNode> CollectTradableLeaves(SymbolPickerNode folder)
        {
            foreach (var child in folder.Children)
            {
                if (child.IsFolder)
                {
                    foreach (var nested in CollectTradableLeaves(child))
                    {
                        yield return nested;
                    }
                }
                else if (child.IsTradeAllowed && child.Symbol != null)
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Opening the popup clears the search box; when the box held text, the resulting
        /// TextChanged resets the filter. Focus is posted at Background priority so it runs after
        /// the popup content is laid out.
        /// </summary>
        private void OnSymbolPickerButtonClick(object? sender, RoutedEventArgs e)
        {
            if (!ViewModel.IsSymbolPickerEnabled)
            {
                return;
            }
            var popup = this.FindControl<Avalonia.Controls.Primitives.Popup>("SymbolPickerPopup");
            if (popup == null)
            {
                return;
            }

            popup.IsOpen = !popup.IsOpen;
            if (popup.IsOpen)
            {
                var searchBox = this.FindControl<TextBox>("SymbolSearchBox");
                if (searchBox != null)
                {
                    // Reset filter each time the popup opens so the user starts fresh.
                    searchBox.Text = string.Empty;
                    // Defer focus until after Avalonia has laid out the popup contents.
                    Dispatcher.UIThread.Post(() =>
                    {
                        try { searchBox.Focus(); } catch { /* ignore */ }
                    }, DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// The text is trimmed before filtering, so spaces alone act as an empty query that shows
        /// every node.
        /// </summary>
        private void OnSymbolSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }
            var query = (textBox.Text ?? string.Empty).Trim();
            ApplySymbolFilter(query);
        }

        /// <summary>
        /// Enter picks the first tradable match and closes the popup, and is marked handled even
        /// with no match, so the popup stays open then. Escape closes the popup, and Down moves
        /// focus into the tree. Other keys pass through unhandled.
        /// </summary>
        private void OnSymbolSearchKeyDown(object? sender, KeyEventArgs e)
        {
            var popup = this.FindControl<Avalonia.Controls.Primitives.Popup>("SymbolPickerPopup");
            switch (e.Key)
            {
                case Key.Enter:
                {
                    var query = (sender as TextBox)?.Text?.Trim() ?? string.Empty;
                    var firstMatch = FindFirstMatchingLeaf(ViewModel.SymbolTree, query);
                    if (firstMatch?.Symbol != null && firstMatch.IsTradeAllowed)
                    {
                        ViewModel.SelectedSymbol = firstMatch.Symbol;
                        if (popup != null)
                        {
                            popup.IsOpen = false;
                        }
                    }
                    e.Handled = true;
                    break;
                }
                case Key.Escape:
                    if (popup != null)
                    {
                        popup.IsOpen = false;
                    }
                    e.Handled = true;
                    break;
                case Key.Down:
                {
                    var tree = this.FindControl<TreeView>("SymbolTreeView");
                    if (tree != null)
                    {
                        tree.Focus();
                    }
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Walks the tree, marking non-matching nodes with <see cref="SymbolPickerNode.NodeOpacity"/>
        /// (0.25 dim, 1 full) for display-only filtering. Folders that contain any match are
        /// auto-expanded while the filter is active. Returns <c>true</c> when the node itself or
        /// any descendant matches the query.
        /// </summary>
        private static bool ApplyFilterRecursive(SymbolPickerNode node, string query)
        {
            if (node.IsFolder)
            {
                bool anyChildMatched = false;
                // Every child is visited without short-circuiting, so every node's opacity is
                // updated even after a match is found.
                foreach (var child in node.Children)
                {
                    if (ApplyFilterRecursive(child, query))
                    {
                        anyChildMatched = true;
                    }
                }

                node.NodeOpacity = anyChildMatched || string.IsNullOrEmpty(query) ? 1.0 : 0.25;
                // An empty query collapses every folder, including ones the user had opened.
                node.IsExpanded = !string.IsNullOrEmpty(query) && anyChildMatched;
                return anyChildMatched;
            }

            var name = node.Name ?? string.Empty;
            bool leafMatches = string.IsNullOrEmpty(query)
                || name.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || name.Contains(query, StringComparison.OrdinalIgnoreCase);

            node.NodeOpacity = leafMatches ? 1.0 : 0.25;
            return leafMatches;
        }

        /// <summary>Drives the Opacity-based filter across every categorised root.</summary>
        private void ApplySymbolFilter(string query)
        {
            foreach (var root in ViewModel.SymbolTree)
            {
                // The match result is not used here; only the opacity and expansion side effects
                // matter.
                ApplyFilterRecursive(root, query);
            }
        }

        /// <summary>
        /// Walks depth-first through the categorised tree looking for the first
        /// tradable leaf whose <see cref="SymbolPickerNode.Name"/> starts with
        /// the query (case-insensitive); falls back to a Contains match if
        /// nothing starts with it. Skips disabled leaves — the user can't trade
        /// them so Enter shouldn't pick them.
        /// </summary>
        private static SymbolPickerNode? FindFirstMatchingLeaf(IEnumerable<SymbolPickerNode> roots, string query)
        {
            // An empty query finds nothing, so Enter on an empty box selects no symbol.
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }

            SymbolPickerNode? startsWithMatch = null;
            SymbolPickerNode? containsMatch = null;

            void Walk(SymbolPickerNode n)
            {
                // After a starts-with match, the rest of the walk returns at once. Only the first
                // contains match is kept, as a fallback. Example: for query "usd" with AUDUSD
                // before USDJPY, AUDUSD becomes the fallback, but USDJPY is returned.
                if (startsWithMatch != null)
                {
                    return;
                }
                if (n.IsFolder)
                {
                    foreach (var child in n.Children)
                    {
                        Walk(child);
                    }
                    return;
                }

                if (!n.IsTradeAllowed || string.IsNullOrEmpty(n.Name))
                {
                    return;
                }

                if (n.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                {
                    if (startsWithMatch == null)
                    {
                        startsWithMatch = n;
                    }
                }
                else if (n.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && containsMatch == null)
                {
                    containsMatch = n;
                }
            }

            foreach (var root in roots)
            {
                Walk(root);
            }
            return startsWithMatch ?? containsMatch;
        }

        /// <summary>
        /// Clearing SelectedItem raises SelectionChanged again with a null item, which exits at the
        /// type check. A folder click toggles the folder and clears the selection, so the same
        /// folder can be clicked again. A leaf without a Symbol keeps its selection, and a leaf
        /// that doesn't allow trading is deselected. A tradable leaf sets the symbol and closes the
        /// popup.
        /// </summary>
        private void OnSymbolTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not TreeView tree)
            {
                return;
            }

            if (!ViewModel.IsSymbolPickerEnabled)
            {
                tree.SelectedItem = null;
                return;
            }

            if (tree.SelectedItem is not SymbolPickerNode node)
            {
                return;
            }

            if (node.IsFolder)
            {
                node.IsExpanded = !node.IsExpanded;
                tree.SelectedItem = null;
                return;
            }

            if (node.Symbol == null)
            {
                return;
            }

            if (!node.IsTradeAllowed)
            {
                tree.SelectedItem = null;
                return;
            }

            ViewModel.SelectedSymbol = node.Symbol;

            var popup = this.FindControl<Avalonia.Controls.Primitives.Popup>("SymbolPickerPopup");
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
