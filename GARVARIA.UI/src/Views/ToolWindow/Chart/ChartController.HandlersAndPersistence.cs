/*
 * Reacts to chart commands and pointer input for one chart tab, and persists its drawings,
 * indicators and timeframe. Chart type, timeframe, symbol load and live candle updates post their
 * plot work to the UI thread. That work rebuilds or updates the chart series under the plot's Sync
 * lock, sets the visible window, and draws indicators and drawings again. Drawings and indicators
 * are stored under a key built from the tab id and period, so each tab and timeframe keeps its own
 * set; _isLoadingIndicators drops indicator saves while a load runs, and _isDeletingDrawing stops
 * drawing reloads during a delete. ApplyChartShift, ScrollToEnd and ForceScrollToEnd derive the X
 * window from the bar count, the current width and CHART_SHIFT_PERCENTAGE.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Rendering;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Handlers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

public partial class ChartController
{
    /// <summary>
    /// Setting the current value again does nothing, so no scroll or bridge notification is
    /// repeated. Turning the shift on adds the right-hand margin and then snaps to the newest bar;
    /// turning it off moves the window back to end exactly at the last bar. Either way the bridge
    /// receives a ModeChanged state with key ChartShift and the new value.
    /// </summary>
    private void HandleChartShiftSet(bool enabled)
    {
        if (IsChartShiftEnabled == enabled)
            return;

        IsChartShiftEnabled = enabled;

        Console.WriteLine(
            $"📊 ChartShift SET to: {(IsChartShiftEnabled ? "ENABLED" : "DISABLED")} (chart: {CurrentTabId})");
        ApplyChartShift();

        // ForceScrollToEnd also refits the Y range to the bars in view, which ApplyChartShift
        // leaves as it was.
        if (IsChartShiftEnabled) ForceScrollToEnd();

        _bridge.NotifyChartState(ChartState.ModeChanged, new { key = "ChartShift", value = IsChartShiftEnabled });
    }

    /// <summary>
    /// Changes only the X range on the bottom/right axes and keeps the current Y range. Does
    /// nothing without a plot or candles, and any exception is swallowed, so a failed adjustment
    /// leaves the previous view.
    /// </summary>
    private void ApplyChartShift()
    {
        if (_avaPlot == null || _currentChartData == null || _currentChartData.Count == 0)
            return;

        try
        {
            lock (_avaPlot.Plot.Sync)
            {
                var plot = _avaPlot.Plot;
                var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                var visibleWidth = currentLimits.Right - currentLimits.Left;

                plot.Axes.AutoScale(false);

                if (IsChartShiftEnabled)
                {
                    // The margin grows with the current width: a window 200 units wide gets 200 ×
                    // CHART_SHIFT_PERCENTAGE added on the right, leaving empty space after the
                    // last bar.
                    var shiftAmount = visibleWidth * CHART_SHIFT_PERCENTAGE;
                    plot.Axes.SetLimits(currentLimits.Left, currentLimits.Right + shiftAmount, currentLimits.Bottom, currentLimits.Top, plot.Axes.Bottom, plot.Axes.Right);
                }
                else
                {
                    // With the shift off, the window is snapped to end at the bar count while
                    // keeping the same number of bars: 300 candles and a width of 110.4 give bars
                    // 190 to 300. A width larger than the data clamps the start to 0.
                    var totalBars = _currentChartData.Count;
                    var visibleBars = (int)Math.Round(visibleWidth);
                    var endIndex = totalBars;
                    var startIndex = Math.Max(0, endIndex - visibleBars);

                    plot.Axes.SetLimits(startIndex, endIndex, currentLimits.Bottom, currentLimits.Top, plot.Axes.Bottom, plot.Axes.Right);
                }
            }

            _avaPlot?.Refresh();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Flips the controller's crosshair flag and pushes it into the owner view when that view is a
    /// ChartView; with any other owner only the flag changes.
    /// </summary>
    private void HandleCrosshairToggle()
    {
        _crosshairEnabled = !_crosshairEnabled;

        if (_ownerChartView is ChartView chartView)
            chartView.SetCrosshairEnabled(_crosshairEnabled);
    }

    /// <summary>
    /// Moves the X window so it ends at the newest bar, keeping the current number of visible bars
    /// and the current Y range; it runs after each live candle update. It returns early when both
    /// edges already sit within 0.01 of the target, so updates that add no bar cause no redraw.
    /// </summary>
    private void ScrollToEnd()
    {
        if (_avaPlot == null || _currentChartData == null || _currentChartData.Count == 0)
            return;

        try
        {
            lock (_avaPlot.Plot.Sync)
            {
                var plot = _avaPlot.Plot;
                var dataCount = _currentChartData.Count;
                var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                var originalLimits = currentLimits;
                var currentWidth = (int)Math.Round(currentLimits.Right - currentLimits.Left);

                // The width is kept when it is a positive whole number of bars no larger than the
                // data; otherwise 50 bars are used, or fewer if less data exists. Example: width
                // 80.4 with 500 candles gives 80 bars, start 420 and end 500; width 600 gives 50
                // bars and start 450.
                var visibleBars = currentWidth > 0 && currentWidth <= dataCount
                    ? currentWidth
                    : Math.Min(50, dataCount);
                var startIndex = Math.Max(0, dataCount - visibleBars);
                var endIndex = (double)dataCount;

                // With the shift on, the end moves past the last bar by the visible bar count
                // times the shift fraction, leaving the same kind of margin that ApplyChartShift
                // adds.
                if (IsChartShiftEnabled)
                {
                    var shiftAmount = visibleBars * CHART_SHIFT_PERCENTAGE;
                    endIndex += shiftAmount;
                }

                if (Math.Abs(currentLimits.Right - endIndex) < 0.01 &&
                    Math.Abs(currentLimits.Left - startIndex) < 0.01)
                    return;

                plot.Axes.AutoScale(false);

                plot.Axes.SetLimits(startIndex, endIndex, originalLimits.Bottom, originalLimits.Top,
                    plot.Axes.Bottom, plot.Axes.Right);

                // The limits are read back and the Y range is set again if it moved, so the call
                // leaves the price range exactly as it was before.
                var finalLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                if (Math.Abs(finalLimits.Bottom - originalLimits.Bottom) > 0.0001 ||
                    Math.Abs(finalLimits.Top - originalLimits.Top) > 0.0001)
                    plot.Axes.SetLimits(finalLimits.Left, finalLimits.Right, originalLimits.Bottom,
                        originalLimits.Top, plot.Axes.Bottom, plot.Axes.Right);
            }

            _avaPlot?.Refresh();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Snaps to the newest bar like ScrollToEnd, but never skips when the view is already there,
    /// and also fits the Y range to the candles inside the new window. It is used when the chart
    /// shift is switched on.
    /// </summary>
    private void ForceScrollToEnd()
    {
        if (_avaPlot == null || _currentChartData == null || _currentChartData.Count == 0)
            return;

        try
        {
            lock (_avaPlot.Plot.Sync)
            {
                var plot = _avaPlot.Plot;
                var dataCount = _currentChartData.Count;
                var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                var currentWidth = currentLimits.Right - currentLimits.Left;
                var targetWidth = currentWidth;

                // With the shift on, the current width is taken to include the margin and is
                // divided by 1 + CHART_SHIFT_PERCENTAGE to recover the bar count, so the margin is
                // not counted as bars and then added again. If the fraction were 0.2, a width of
                // 120 would give 100 bars and an end 20 bars past the last one.
                if (IsChartShiftEnabled && currentWidth > 0)
                    targetWidth = currentWidth / (1.0 + CHART_SHIFT_PERCENTAGE);

                var visibleBars = (int)Math.Round(targetWidth);
                var actualVisibleBars = visibleBars > 0 && visibleBars <= dataCount
                    ? visibleBars
                    : Math.Min(50, dataCount);
                var startIndex = Math.Max(0, dataCount - actualVisibleBars);
                var endIndex = (double)dataCount;

                if (IsChartShiftEnabled)
                {
                    var shiftAmount = actualVisibleBars * CHART_SHIFT_PERCENTAGE;
                    endIndex += shiftAmount;
                }

                // Only bars that exist are scanned: the end is rounded up and capped at the bar
                // count, so the margin past the last bar adds no candles to the price range.
                var validStart = Math.Max(0, startIndex);
                var validEnd = Math.Min(dataCount, (int)Math.Ceiling(endIndex));
                validEnd = Math.Min(validEnd, dataCount);

                var minPrice = double.MaxValue;
                var maxPrice = double.MinValue;

                for (var i = validStart; i < validEnd && i < _currentChartData.Count; i++)
                {
                    var candle = _currentChartData[i];
                    if (candle.Low < minPrice) minPrice = candle.Low;
                    if (candle.High > maxPrice) maxPrice = candle.High;
                }

                // The price range gets 5% padding on each side, at least 0.00001, so a flat range
                // still has height: lows of 1.10 and highs of 1.20 give 1.095 to 1.205. When no
                // bar was scanned, the current Y limits are kept.
                if (minPrice < double.MaxValue && maxPrice > double.MinValue)
                {
                    var margin = (maxPrice - minPrice) * 0.05;
                    if (margin < 0.00001) margin = 0.00001;
                    minPrice -= margin;
                    maxPrice += margin;
                }
                else
                {
                    minPrice = currentLimits.Bottom;
                    maxPrice = currentLimits.Top;
                }

                plot.Axes.AutoScale(false);
                plot.Axes.SetLimits(startIndex, endIndex, minPrice, maxPrice, plot.Axes.Bottom,
                    plot.Axes.Right);
            }

            _avaPlot?.Refresh();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Rebuilds the main series in a new display type while keeping the current view. The type is
    /// stored for the symbol in ChartStateManager before the rebuild, so it is stored even if the
    /// rebuild fails. _isChangingChartType stays set from here until the posted rebuild finishes,
    /// so requests arriving meanwhile are dropped; the outer catch clears it only when posting
    /// itself throws.
    /// </summary>
    private void HandleChartTypeChange(ChartDisplayType newChartType)
    {
        if (_isChangingChartType)
            return;

        if (_avaPlot == null || _currentChartData == null || _currentChartData.Count == 0)
            return;

        if (_currentChartType == newChartType)
            return;

        if (!string.IsNullOrEmpty(CurrentSymbol))
            ChartStateManager.Instance.SetChartType(CurrentSymbol, newChartType);

        try
        {
            _isChangingChartType = true;

            AxisLimits currentLimits;
            // The limits are read before the rebuild is queued and restored after it, so the type
            // change does not move the view.
            lock (_avaPlot.Plot.Sync)
            {
                currentLimits = _avaPlot.Plot.Axes.GetLimits(_avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
            }

            Dispatcher.UIThread.Post(() =>
            {
                // If the plot or data is gone by the time the posted work runs, the flag is
                // cleared and nothing is rebuilt.
                if (_avaPlot == null || _currentChartData == null)
                {
                    _isChangingChartType = false;
                    return;
                }

                try
                {
                    // User input is switched off while plottables are swapped, and is turned back
                    // on in both the success and failure paths.
                    _avaPlot.UserInputProcessor.Disable();

                    lock (_avaPlot.Plot.Sync)
                    {
                        // Only the plottables this controller tracks are removed, one at a time
                        // with failures ignored, so drawings and indicator plottables on the same
                        // plot are not removed by this loop.
                        foreach (var plot in _chartPlottables)
                            try
                            {
                                _avaPlot.Plot.Remove(plot);
                            }
                            catch
                            {
                            }

                        _chartPlottables.Clear();
                        _candlestickPlot = null;
                        _currentChartPlot = null;

                        ChartTypeRenderer.RemoveOrphanedChartPlots(_avaPlot.Plot, _avaPlot.Plot.Axes.Right);

                        // CreateChart returns the candlestick plot that live updates refill, the
                        // main plot, and the full list of plottables, which becomes the new
                        // tracked set.
                        var plotResult = ChartTypeRenderer.CreateChart(_avaPlot.Plot, newChartType, _currentChartData,
                            CurrentPeriod);
                        _candlestickPlot = plotResult.CandlestickPlot;
                        _currentChartPlot = plotResult.MainPlot;
                        _chartPlottables = new List<IPlottable>(plotResult.AllPlottables);

                        _avaPlot.Plot.Axes.SetLimits(
                            currentLimits.Left,
                            currentLimits.Right,
                            currentLimits.Bottom,
                            currentLimits.Top,
                            _avaPlot.Plot.Axes.Bottom,
                            _avaPlot.Plot.Axes.Right);

                        if (SelectableDrawings.Count > 0)
                            foreach (var drawing in SelectableDrawings)
                                if (drawing.DrawingSettings.IsVisible)
                                    drawing.Render(_avaPlot);
                    }

                    _currentChartType = newChartType;
                    // This flag makes HandleUpdateCandle auto-scale once to the tracked plottables
                    // on the first update that adds a bar.
                    _waitingForNewCandleAfterChartTypeChange = true;

                    _avaPlot?.Refresh();

                    _avaPlot?.UserInputProcessor.Enable();
                }
                catch (Exception)
                {
                    _avaPlot?.UserInputProcessor.Enable();
                }
                finally
                {
                    _isChangingChartType = false;
                }
            });
        }
        catch (Exception)
        {
            _isChangingChartType = false;
        }
    }

    /// <summary>
    /// Awaits the OnLoginRequested handler when one is attached; otherwise returns at once.
    /// </summary>
    private async Task HandleLogin()
    {
        if (OnLoginRequested != null) await OnLoginRequested();
    }

    /// <summary>
    /// Switches the chart to another period: it fetches candles for the new period, rebuilds the
    /// series, shows the last 100 bars, and reloads the drawings and indicators stored for that
    /// timeframe. As an async void method its exceptions cannot reach the caller, so they are
    /// caught here and the saved period is restored. savedTabId and savedPeriod hold the state
    /// before the switch for those rollback paths.
    /// </summary>
    private async void HandleTimeframeChange(int newPeriod)
    {
        if (string.IsNullOrEmpty(CurrentSymbol))
            return;

        if (_chartDataService == null)
            return;

        var savedTabId = CurrentTabId;
        var savedPeriod = CurrentPeriod;

        try
        {
            // CurrentPeriod is set before fetching so the workspace save below stores the new
            // period; it is put back when no candles arrive.
            CurrentPeriod = newPeriod;

            // A tab id that is empty or has no colon is rebuilt as the lowercase symbol, a colon
            // and a chart part. The part is reused from a persisted tab for the same symbol
            // (matched case-insensitively), or else is the first 8 hex characters of a new GUID.
            if (string.IsNullOrEmpty(CurrentTabId) || !CurrentTabId.Contains(":"))
            {
                var symbolTabId = CurrentSymbol.ToLower();

                var tabIdParts = CurrentTabId?.Split([':'], 2);
                if (tabIdParts is { Length: 2 })
                {
                    var chartSubId = tabIdParts[1];
                    CurrentTabId = $"{symbolTabId}:{chartSubId}";
                }
                else
                {
                    var tabService = new ChartTabPersistenceService();
                    var tabs = await tabService.GetAllTabsAsync();
                    var existingTab = tabs?.FirstOrDefault(t =>
                        t.Symbol.Equals(CurrentSymbol, StringComparison.OrdinalIgnoreCase));

                    if (existingTab != null)
                    {
                        var parts = existingTab.TabId.Split([':'], 2);
                        if (parts.Length == 2) CurrentTabId = $"{symbolTabId}:{parts[1]}";
                    }
                    else
                    {
                        var uniqueChartId = Guid.NewGuid().ToString("N")[..8];
                        CurrentTabId = $"{symbolTabId}:{uniqueChartId}";
                    }
                }

                // Writes the new period to the matching tab in the workspace record.
                await SaveCurrentTabToWorkspaceAsync();
            }

            var candlesNeeded = ChartTimeframeUtilities.GetRecommendedCandleCount(newPeriod);
            var newChartData = await _chartDataService.GetChartDataAsync(CurrentSymbol, newPeriod, candlesNeeded);

            // Missing or empty data leaves the chart as it was and restores the period. The tab id
            // is rolled back only when the fetch returned null and the old id belongs to the same
            // symbol, for example a saved "sym:ab12cd34" for symbol SYM.
            if (newChartData == null || newChartData.Count == 0)
            {
                CurrentPeriod = savedPeriod;
                if (newChartData == null && savedTabId != null && savedTabId != CurrentTabId &&
                    savedTabId.StartsWith(CurrentSymbol.ToLower() + ":", StringComparison.OrdinalIgnoreCase))
                    CurrentTabId = savedTabId;
                return;
            }

            // The new candles replace the shared list before the UI work is posted; other handlers
            // read _currentChartData from here on.
            _currentChartData = newChartData;

            // The rebuild runs on the UI thread under the plot's Sync lock, using the chart type
            // stored for the symbol in ChartStateManager.
            Dispatcher.UIThread.Post(() =>
            {
                if (_avaPlot == null) return;

                try
                {
                    var chartType = ChartStateManager.Instance.GetChartType(CurrentSymbol);

                    lock (_avaPlot.Plot.Sync)
                    {
                        foreach (var plot in _chartPlottables)
                            try
                            {
                                _avaPlot.Plot.Remove(plot);
                            }
                            catch
                            {
                            }

                        _chartPlottables.Clear();
                        _candlestickPlot = null;
                        _currentChartPlot = null;

                        var plotResult = ChartTypeRenderer.CreateChart(_avaPlot.Plot, chartType, _currentChartData,
                            newPeriod);
                        _candlestickPlot = plotResult.CandlestickPlot;
                        _currentChartPlot = plotResult.MainPlot;
                        _chartPlottables = new List<IPlottable>(plotResult.AllPlottables);

                        // The X range shows the newest 100 bars, or all of them if there are
                        // fewer: with 250 candles it spans indices 150 to 249. The Y range is then
                        // auto-fitted.
                        var visibleBars = Math.Min(100, _currentChartData.Count);
                        var startIndex = Math.Max(0, _currentChartData.Count - visibleBars);

                        _avaPlot.Plot.Axes.SetLimitsX(startIndex, _currentChartData.Count - 1);
                        _avaPlot.Plot.Axes.AutoScaleY();

                        _avaPlot?.Refresh();

                        // Indicators and oscillator panes are drawn with the instances the
                        // indicator manager still holds from the previous period.
                        _indicatorRenderer?.RenderAll(_avaPlot.Plot);

                        if (_oscillatorPaneManager != null && _indicatorManager != null)
                            foreach (var indicatorVm in _indicatorManager.ActiveIndicators)
                                if (indicatorVm.Instance != null && indicatorVm.Definition != null)
                                    _oscillatorPaneManager.AddOrUpdateOscillator(indicatorVm.Instance,
                                        indicatorVm.Definition);
                    }

                    // Drawings and indicators are then reloaded for the new tab-and-period key,
                    // with both loads started without being awaited. The indicator manager and
                    // renderer are cleared first, so LoadIndicatorsAsync starts from an empty set.
                    _ = LoadDrawingsAsync();

                    _indicatorManager?.ClearAll();
                    _indicatorRenderer?.ClearAll(_avaPlot.Plot);
                    _ = LoadIndicatorsAsync();
                }
                catch (Exception)
                {
                    if (_currentChartData == null && savedTabId != null && savedTabId != CurrentTabId &&
                        savedTabId.StartsWith(CurrentSymbol.ToLower() + ":", StringComparison.OrdinalIgnoreCase))
                        CurrentTabId = savedTabId;
                }
            });
        }
        catch (Exception)
        {
            CurrentPeriod = savedPeriod;
            if (_currentChartData == null && savedTabId != null && savedTabId != CurrentTabId &&
                savedTabId.StartsWith(CurrentSymbol.ToLower() + ":", StringComparison.OrdinalIgnoreCase))
                CurrentTabId = savedTabId;
        }
    }


    /// <summary>
    /// Loads the symbol named by the payload: it sets the symbol, id and period, fetches the
    /// recommended number of candles and, if any arrive, clears the whole plot and builds the chart
    /// with the last 100 bars in view. Awaiting it only waits until the rebuild is queued, because
    /// the inner work is posted rather than run inside InvokeAsync. Failures and empty data leave
    /// the symbol, id and period set to the payload values.
    /// </summary>
    private async Task HandleLoadSymbolChart(LoadSymbolChartPayload payload)
    {
        if (string.IsNullOrEmpty(payload.SymbolName))
            return;
        if (_chartDataService == null || _avaPlot == null)
            return;

        try
        {
            CurrentSymbol = payload.SymbolName;
            CurrentSymbolId = payload.SymbolId;
            CurrentPeriod = payload.Period;

            var candlesNeeded = ChartTimeframeUtilities.GetRecommendedCandleCount(CurrentPeriod);

            _currentChartData = await _chartDataService.GetChartDataAsync(CurrentSymbol, CurrentPeriod, candlesNeeded);

            if (_currentChartData == null || _currentChartData.Count == 0)
                return;

            // The fetched list is captured so the posted rebuild draws these candles even if
            // _currentChartData is replaced before it runs.
            var loadedChartData = _currentChartData;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_avaPlot == null) return;

                    try
                    {
                        var chartType = ChartStateManager.Instance.GetChartType(CurrentSymbol);

                        lock (_avaPlot.Plot.Sync)
                        {
                            // Plot.Clear removes every plottable, drawings included; drawings are
                            // reloaded through LoadDrawingsAsync below.
                            _avaPlot.Plot.Clear();
                            _chartPlottables.Clear();
                            _candlestickPlot = null;
                            _currentChartPlot = null;

                            var plotResult = ChartTypeRenderer.CreateChart(_avaPlot.Plot, chartType, loadedChartData,
                                CurrentPeriod);
                            _candlestickPlot = plotResult.CandlestickPlot;
                            _currentChartPlot = plotResult.MainPlot;
                            _chartPlottables = new List<IPlottable>(plotResult.AllPlottables);

                            var visibleBars = Math.Min(100, loadedChartData.Count);
                            var startIndex = Math.Max(0, loadedChartData.Count - visibleBars);

                            _avaPlot.Plot.Axes.SetLimitsX(startIndex, loadedChartData.Count - 1);
                            _avaPlot.Plot.Axes.AutoScaleY();

                            _avaPlot?.Refresh();

                            _indicatorRenderer?.RenderAll(_avaPlot.Plot);
                        }

                        _ = LoadDrawingsAsync();

                        _indicatorManager?.ClearAll();
                        _indicatorRenderer?.ClearAll(_avaPlot.Plot);
                        _ = LoadIndicatorsAsync();
                    }
                    catch (Exception)
                    {
                    }
                });

                return Task.CompletedTask;
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Applies a live candle. The candle's close is sent to the bridge as both bid and ask; then,
    /// on the UI thread, the full candle list is re-read from the data service, the chart series is
    /// updated, the view follows the last bar and indicators are recalculated. previousCount is
    /// taken before posting so the posted work can tell whether the update added a bar.
    /// </summary>
    private void HandleUpdateCandle(OHLCData candle)
    {
        if (_avaPlot == null || _chartDataService == null)
            return;

        if (CurrentSymbol == null)
            return;

        var previousCount = 0;
        if (_currentChartData != null) previousCount = _currentChartData.Count;

        var bidPrice = candle.Close;
        var askPrice = candle.Close;
        _bridge.UpdateBidAskPrices(bidPrice, askPrice);

        Dispatcher.UIThread.Post(() =>
        {
            if (_avaPlot == null || CurrentSymbol == null)
                return;

            try
            {
                // The candle argument supplies only the price; the series comes from the service's
                // current data for the symbol and period.
                _currentChartData = _chartDataService.GetChartData(CurrentSymbol, CurrentPeriod);

                if (_currentChartData == null || _currentChartData.Count == 0)
                {
                    return;
                }

                lock (_avaPlot.Plot.Sync)
                {
                    // Each bar becomes an OHLC spanning CurrentPeriod minutes, for example 15 on a
                    // 15-minute chart. This list is used only when the candlestick plot is
                    // refilled in place.
                    var ohlcData = new List<OHLC>();
                    foreach (var bar in _currentChartData)
                        ohlcData.Add(new OHLC(bar.Open, bar.High, bar.Low, bar.Close, bar.Time,
                            TimeSpan.FromMinutes(CurrentPeriod)));

                    var chartType = ChartStateManager.Instance.GetChartType(CurrentSymbol);
                    // Auto-fit happens once, only after a chart type change and only when the bar
                    // count grew: going from 499 to 500 bars fits, while 500 to 500 does not.
                    var needsAutoFit = _waitingForNewCandleAfterChartTypeChange &&
                                       _currentChartData.Count > previousCount;

                    // Candlestick and Heikin-Ashi charts that have a candlestick plot refill its
                    // candles in place, without touching any other plottable.
                    if (_candlestickPlot != null &&
                        chartType is ChartDisplayType.Candlestick or ChartDisplayType.HeikinAshi)
                    {
                        _candlestickPlot.GetCandles().ReplaceAll(ohlcData);

                        if (needsAutoFit)
                        {
                            var specificPlots = new List<IPlottable>(_chartPlottables);
                            _avaPlot.Plot.Axes.AutoScale(specificPlots);

                            _waitingForNewCandleAfterChartTypeChange = false;
                        }
                    }
                    else if (_currentChartPlot != null &&
                             (chartType == ChartDisplayType.Line || chartType == ChartDisplayType.Area) &&
                             _chartPlottables.Contains(_currentChartPlot))
                    {
                        // Line and Area charts replace only the main plot. It is removed from the
                        // plot and the tracked list, the chart is created again from the current
                        // candles without a period argument, and new plottables join the tracked
                        // list without duplicates; _candlestickPlot is left unchanged.
                        _avaPlot.Plot.Remove(_currentChartPlot);
                        _chartPlottables.Remove(_currentChartPlot);
                        _currentChartPlot = null;

                        ChartTypeRenderer.RemoveOrphanedChartPlots(_avaPlot.Plot, _avaPlot.Plot.Axes.Right);

                        var plotResult = ChartTypeRenderer.CreateChart(_avaPlot.Plot, chartType, _currentChartData);
                        _currentChartPlot = plotResult.MainPlot;

                        foreach (var plot in plotResult.AllPlottables)
                            if (!_chartPlottables.Contains(plot))
                                _chartPlottables.Add(plot);

                        if (needsAutoFit)
                        {
                            var specificPlots = new List<IPlottable>(_chartPlottables);
                            _avaPlot.Plot.Axes.AutoScale(specificPlots);

                            _waitingForNewCandleAfterChartTypeChange = false;
                        }
                    }
                    else
                    {
                        // Any other case rebuilds the whole plot, which also removes drawings and
                        // indicator plottables. Drawings are rendered again after the rebuild; the
                        // indicators are cleared here and rendered again just below.
                        _avaPlot.Plot.Clear();
                        _chartPlottables.Clear();
                        _candlestickPlot = null;
                        _currentChartPlot = null;

                        var plotResult =
                            ChartTypeRenderer.CreateChart(_avaPlot.Plot, chartType, _currentChartData);
                        _candlestickPlot = plotResult.CandlestickPlot;
                        _currentChartPlot = plotResult.MainPlot;
                        _chartPlottables = new List<IPlottable>(plotResult.AllPlottables);

                        foreach (var drawing in SelectableDrawings)
                            if (drawing.DrawingSettings.IsVisible)
                                drawing.Render(_avaPlot);

                        if (needsAutoFit)
                        {
                            var specificPlots = new List<IPlottable>(_chartPlottables);
                            _avaPlot.Plot.Axes.AutoScale(specificPlots);

                            _waitingForNewCandleAfterChartTypeChange = false;
                        }

                        _indicatorRenderer?.ClearAll(_avaPlot.Plot);
                    }

                    // Indicators are drawn again on every path, after the series change.
                    if (_indicatorRenderer != null) _indicatorRenderer.RenderAll(_avaPlot.Plot);
                }

                // ScrollToEnd runs after the lock is released and takes Sync itself.
                ScrollToEnd();

                // UpdateIndicatorValues receives the freshly read list, so indicators use the same
                // candles as the chart.
                UpdateIndicatorValues(_currentChartData);

                _renderCoalescer?.RequestUpdate();
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Recalculates indicators for the given candles. Normally it records the current UTC time in
    /// _lastIndicatorUpdate and calls UpdateIndicatorValuesImmediate at once. When the recorded
    /// time lies ahead of now, it instead starts a one-shot timer for the remaining milliseconds
    /// and returns; _pendingIndicatorUpdate keeps a second timer from being started meanwhile.
    /// </summary>
    private void UpdateIndicatorValues(List<OHLCData> chartData)
    {
        if (_indicatorManager == null || _indicatorService == null || _indicatorRenderer == null || _avaPlot == null)
            return;

        var now = DateTime.UtcNow;
        var timeSinceLastUpdate = (now - _lastIndicatorUpdate).TotalMilliseconds;

        if (timeSinceLastUpdate < 0)
        {
            if (!_pendingIndicatorUpdate)
            {
                _pendingIndicatorUpdate = true;
                var delayMs = 0 - (int)timeSinceLastUpdate;
                _indicatorUpdateTimer?.Dispose();
                // Any previous timer is disposed before the new one is created. The callback
                // clears the pending flag and posts the recalculation to the UI thread, because
                // System.Threading.Timer runs it on a pool thread; Timeout.Infinite makes it fire
                // once.
                _indicatorUpdateTimer = new Timer(_ =>
                {
                    _pendingIndicatorUpdate = false;
                    Dispatcher.UIThread.Post(() => { UpdateIndicatorValuesImmediate(chartData); });
                }, null, delayMs, Timeout.Infinite);
            }

            return;
        }

        _lastIndicatorUpdate = now;
        UpdateIndicatorValuesImmediate(chartData);
    }

    /// <summary>
    /// Recalculates every active indicator that has an instance on the given candles and refreshes
    /// its view model. When a cache service exists and the symbol id is valid, the results are
    /// saved in the background with the bar count and the last bar's time. It then draws all
    /// indicators on the main plot and aligns the oscillator panes' X range with the main chart's
    /// current limits.
    /// </summary>
    private void UpdateIndicatorValuesImmediate(List<OHLCData> chartData)
    {
        if (_indicatorManager == null || _indicatorService == null || _indicatorRenderer == null || _avaPlot == null)
            return;

        foreach (var indicatorVm in _indicatorManager.ActiveIndicators)
            if (indicatorVm.Instance != null)
            {
                _indicatorService.CalculateIndicator(indicatorVm.Instance, chartData);

                indicatorVm.RefreshProperties();

                if (_indicatorCacheService != null)
                {
                    var symbolId = CurrentSymbolId;
                    if (symbolId.IsValid && chartData.Count > 0)
                        Task.Run(async () =>
                        {
                            try
                            {
                                await _indicatorCacheService.SaveIndicatorAsync(
                                    CurrentSymbolId,
                                    CurrentPeriod,
                                    indicatorVm.Instance,
                                    null,
                                    chartData.Count,
                                    chartData.Last().Time);
                            }
                            catch (Exception)
                            {
                            }
                        });
                }
            }

        AxisLimits mainAxisLimits = default;
        var hasMainAxisLimits = false;
        // The main X limits are read before indicators are drawn and passed to SynchronizeXAxis,
        // so the oscillator panes show the same bar range as the main chart.
        lock (_avaPlot.Plot.Sync)
        {
            mainAxisLimits = _avaPlot.Plot.Axes.GetLimits(_avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
            hasMainAxisLimits = true;
        }

        if (_avaPlot != null)
            lock (_avaPlot.Plot.Sync)
            {
                foreach (var indicatorVm in _indicatorManager.ActiveIndicators)
                    if (indicatorVm.Instance != null && indicatorVm.Definition != null)
                        _indicatorRenderer.Render(indicatorVm.Instance, indicatorVm.Definition, _avaPlot.Plot);
            }

        if (hasMainAxisLimits && _oscillatorPaneManager != null)
            _oscillatorPaneManager.SynchronizeXAxis(mainAxisLimits.Left, mainAxisLimits.Right);
    }

    /// <summary>
    /// Returns true when the press was consumed. The drawing handlers get it first; selection gets
    /// a turn only when they decline and no drawing mode is active. A press on the already-selected
    /// drawing starts a drag; otherwise TrySelect picks a drawing under the point and a drag is
    /// attempted on it.
    /// </summary>
    public bool HandlePointerPressed(Coordinates coords)
    {
        if (_avaPlot == null)
            return false;

        if (_handlerManager.HandlePointerPressed(coords, _avaPlot))
            return true;

        if (_selectionManager != null && !_handlerManager.IsAnyModeActive())
        {
            if (_selectionManager.SelectedDrawing != null && _selectionManager.StartDrag(coords, _avaPlot))
            {
                _renderCoalescer?.RequestUpdate();
                return true;
            }

            if (_selectionManager.TrySelect(coords, _avaPlot))
            {
                // Both outcomes request a redraw; the drag attempt only decides whether dragging
                // begins.
                if (_selectionManager.StartDrag(coords, _avaPlot))
                    _renderCoalescer?.RequestUpdate();
                else
                    _renderCoalescer?.RequestUpdate();

                return true;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// The drawing handlers get the move first; otherwise an active drag is updated. The redraw
    /// request is skipped while the selection manager exposes a ghost drawing, and the method
    /// returns false when neither case applies.
    /// </summary>
    public bool HandlePointerMoved(Coordinates coords)
    {
        if (_avaPlot == null)
            return false;

        if (_handlerManager.HandlePointerMoved(coords, _avaPlot))
            return true;

        if (_selectionManager != null && _selectionManager.IsDragging)
        {
            _selectionManager.UpdateDrag(coords, _avaPlot);
            if (_selectionManager.GhostDrawing == null) _renderCoalescer?.RequestUpdate();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the active drawing handler's preview points as the handler manager gives them.
    /// </summary>
    public List<Coordinates> GetDrawingPreviewPoints()
    {
        return _handlerManager.GetActivePreviewPoints();
    }

    /// <summary>
    /// The drawing handlers get the release first; otherwise an active drag is finished and a
    /// redraw is requested.
    /// </summary>
    public bool HandlePointerReleased(Coordinates coords)
    {
        if (_avaPlot == null)
            return false;

        if (_handlerManager.HandlePointerReleased(coords, _avaPlot))
            return true;

        if (_selectionManager != null && _selectionManager.IsDragging)
        {
            _selectionManager.EndDrag(_avaPlot);
            _renderCoalescer?.RequestUpdate();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resets the drawing handlers only; the selection and the drawings themselves are not touched.
    /// </summary>
    public void ResetAll()
    {
        _handlerManager.ResetAll();
    }

    /// <summary>
    /// Saves the drawings for the current tab and period.
    /// </summary>
    public async Task SaveDrawingsAsync()
    {
        await SaveDrawingsAsync(CurrentSymbol);
    }

    /// <summary>
    /// Writes every selectable drawing, converted to a DTO against the current candles, under the
    /// key built from CurrentTabId and CurrentPeriod. Without a tab id nothing is saved, and
    /// failures are swallowed.
    /// </summary>
    private async Task SaveDrawingsAsync(string? symbolName)
    {
        if (string.IsNullOrEmpty(CurrentTabId))
            return;

        try
        {
            var drawingDtos = SelectableDrawings
                .Select(d => DrawingMapper.ToDto(d, _currentChartData))
                .ToList();

            var timeframeCompositeId = GetTimeframeCompositeId(CurrentTabId, CurrentPeriod);
            await _persistenceService.SaveDrawingsAsync(timeframeCompositeId, drawingDtos);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts a save on the thread pool without waiting for it.
    /// </summary>
    public void SaveDrawings()
    {
        _ = Task.Run(async () => { await SaveDrawingsAsync(); });
    }


    /// <summary>
    /// Removes one drawing from the selection, both drawing lists and the plot, then saves the
    /// remaining drawings. _isDeletingDrawing is set for the whole call, so LoadDrawingsAsync
    /// returns without loading while a delete runs; the finally block clears it even when the save
    /// fails.
    /// </summary>
    public async Task DeleteDrawingAsync(SelectableDrawingObject drawing)
    {
        _isDeletingDrawing = true;

        try
        {
            if (_selectionManager != null && _avaPlot != null)
            {
                // When the selection points at this drawing, it is cleared by setting the
                // SelectedDrawing property to null through reflection.
                if (_selectionManager.SelectedDrawing == drawing)
                {
                    var selectedProperty = _selectionManager.GetType().GetProperty("SelectedDrawing");
                    selectedProperty?.SetValue(_selectionManager, null);
                }
            }

            SelectableDrawings.Remove(drawing);
            DrawingObjects.Remove(drawing);

            if (_avaPlot != null)
                lock (_avaPlot.Plot.Sync)
                {
                    drawing.Remove(_avaPlot);
                }

            await SaveDrawingsAsync();
        }
        finally
        {
            _isDeletingDrawing = false;
        }
    }

    /// <summary>
    /// Deletes the selected drawing unless it is locked, then redraws; without a selection nothing
    /// happens.
    /// </summary>
    public async Task DeleteSelectedDrawingByKeyAsync()
    {
        var selected = _selectionManager?.SelectedDrawing;
        if (selected == null || selected.DrawingSettings.IsLocked) return;
        await DeleteDrawingAsync(selected);
        _avaPlot?.Refresh();
    }

    /// <summary>
    /// Deletes the newest unlocked drawing, scanning from the end: with drawings [A, B, C] where C
    /// is locked, B is deleted. If every drawing is locked or the list is empty, nothing changes.
    /// </summary>
    public async Task DeleteLastDrawingAsync()
    {
        SelectableDrawingObject? target = null;
        for (var i = SelectableDrawings.Count - 1; i >= 0; i--)
        {
            if (SelectableDrawings[i].DrawingSettings.IsLocked) continue;
            target = SelectableDrawings[i];
            break;
        }

        if (target == null) return;
        await DeleteDrawingAsync(target);
        _avaPlot?.Refresh();
    }

    /// <summary>
    /// Replaces the drawings on the plot with those stored for the current tab and period. The
    /// stored list is read first; then, on the UI thread, existing drawings are deselected, removed
    /// from the plot and cleared. This clearing happens even when nothing is stored, so a timeframe
    /// without saved drawings shows none. The load is skipped during a delete or without a tab id
    /// or plot, and failures are swallowed.
    /// </summary>
    public async Task LoadDrawingsAsync()
    {
        if (_isDeletingDrawing)
            return;

        if (string.IsNullOrEmpty(CurrentTabId) || _avaPlot == null)
            return;

        try
        {
            var timeframeCompositeId = GetTimeframeCompositeId(CurrentTabId, CurrentPeriod);
            var drawingDtos = await _persistenceService.LoadDrawingsAsync(timeframeCompositeId);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_selectionManager != null) _selectionManager.DeselectAll(_avaPlot);

                foreach (var drawing in SelectableDrawings.ToList()) drawing.Remove(_avaPlot);
                SelectableDrawings.Clear();
                foreach (var drawing in DrawingObjects.ToList()) drawing.Remove(_avaPlot);
                DrawingObjects.Clear();

                _renderCoalescer?.RequestUpdate();
            });

            if (drawingDtos.Count == 0) return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var drawingDto in drawingDtos)
                {
                    // A DTO for which FromDto returns null is skipped.
                    var drawing = DrawingMapper.FromDto(drawingDto, _avaPlot, _currentChartData);
                    if (drawing != null)
                    {
                        SelectableDrawings.Add(drawing);

                        if (!string.IsNullOrEmpty(drawing.Type))
                        {
                            if (!_drawingCounters.ContainsKey(drawing.Type))
                                _drawingCounters[drawing.Type] = 0;

                            var parts = drawingDto.Name.Split(' ');
                            if (parts.Length > 0 && int.TryParse(parts[^1], out var number))
                                _drawingCounters[drawing.Type] =
                                    Math.Max(_drawingCounters[drawing.Type], number);
                        }
                    }
                }

                _renderCoalescer?.RequestUpdate();
            });
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Loads the whole workspace, sets the period and UTC modified time on the tab whose id matches
    /// CurrentTabId, and saves the workspace back. When no tab matches, the workspace is saved
    /// unchanged. A missing workspace or an empty id or symbol skips the save, and failures are
    /// swallowed.
    /// </summary>
    private async Task SaveCurrentTabToWorkspaceAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(CurrentTabId) || string.IsNullOrEmpty(CurrentSymbol))
                return;

            var workspaceService = new WorkspacePersistenceService();
            var workspace = await workspaceService.LoadWorkspaceAsync();

            if (workspace == null) return;

            var existingTab = workspace.Tabs?.FirstOrDefault(t => t.TabId == CurrentTabId);
            if (existingTab != null)
            {
                existingTab.Timeframe = CurrentPeriod;
                existingTab.ModifiedAt = DateTime.UtcNow;
            }

            await workspaceService.SaveWorkspaceAsync(workspace);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Queues a coalesced save of all active indicator instances under the tab-and-period key.
    /// Nothing happens while LoadIndicatorsAsync runs, so a save requested during a load is
    /// dropped. An empty indicator list deletes the stored entry instead of saving an empty one.
    /// </summary>
    private void QueueIndicatorSave()
    {
        if (_isLoadingIndicators || _indicatorManager == null || _indicatorSaveCoalescer == null)
            return;

        var instances = _indicatorManager.ActiveIndicators.Select(vm => vm.Instance).ToList();
        var timeframeCompositeId = GetTimeframeCompositeId(CurrentTabId ?? string.Empty, CurrentPeriod);

        if (instances.Count == 0)
        {
            _indicatorPersistenceService.DeleteIndicators(timeframeCompositeId);
            return;
        }

        _indicatorSaveCoalescer.RequestSave(timeframeCompositeId, instances);
    }

    /// <summary>
    /// Like QueueIndicatorSave, but saves at once through ForceSaveAsync and needs a tab id; it
    /// does not check the loading flag.
    /// </summary>
    public async Task ForceIndicatorSaveAsync()
    {
        if (_indicatorManager == null || _indicatorSaveCoalescer == null || string.IsNullOrEmpty(CurrentTabId)) return;

        var instances = _indicatorManager.ActiveIndicators.Select(vm => vm.Instance).ToList();
        var timeframeCompositeId = GetTimeframeCompositeId(CurrentTabId, CurrentPeriod);

        if (instances.Count == 0)
        {
            _indicatorPersistenceService.DeleteIndicators(timeframeCompositeId);
            return;
        }

        await _indicatorSaveCoalescer.ForceSaveAsync(timeframeCompositeId, instances);
    }

    /// <summary>
    /// Forces an indicator save for the current tab and period.
    /// </summary>
    public async Task SaveIndicatorsAsync()
    {
        await SaveIndicatorsAsync(CurrentSymbol);
    }

    private async Task SaveIndicatorsAsync(string? symbolName)
    {
        await ForceIndicatorSaveAsync();
    }


    /// <summary>
    /// Replaces the active indicators with those stored for the current tab and period. Stored
    /// instances and any cached values are read first. Then, on the UI thread, the indicator
    /// manager, oscillator panes, renderer and tracked oscillator scatters are cleared, each
    /// instance with a known definition is added back, and all are drawn. _isLoadingIndicators is
    /// held from the start until the finally block.
    /// </summary>
    public async Task LoadIndicatorsAsync()
    {
        if (string.IsNullOrEmpty(CurrentTabId) || _indicatorManager == null ||
            _indicatorService == null || _indicatorRenderer == null || _avaPlot == null)
            return;

        _isLoadingIndicators = true;

        try
        {
            var timeframeCompositeId = GetTimeframeCompositeId(CurrentTabId, CurrentPeriod);

            var savedInstances = _indicatorPersistenceService.LoadIndicators(timeframeCompositeId);

            // An indicator whose cached values cover the current bar count gets those values
            // (calculated again on the same candles); a mismatch leaves it to the next update.
            var savedValuesByInstance = new Dictionary<Guid, List<decimal?[]>>();
            if (_indicatorCacheService != null && CurrentSymbolId.IsValid && _currentChartData != null &&
                _currentChartData.Count > 0)
            {
                foreach (var instance in savedInstances)
                {
                    var savedValues = await _indicatorCacheService.LoadIndicatorValuesAsync(
                        CurrentSymbolId,
                        CurrentPeriod,
                        instance);

                    if (savedValues.Count > 0)
                    {
                        savedValuesByInstance[instance.Id] = savedValues;
                    }
                }
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _indicatorManager.ClearAll();

                // Tracked scatter plots whose label starts with INDICATOR_OSC_, in any case, are
                // dropped from the tracked chart list.
                _chartPlottables.RemoveAll(p =>
                    p is ScottPlot.Plottables.Scatter scatter && scatter.Label != null &&
                    scatter.Label.StartsWith("INDICATOR_OSC_", StringComparison.OrdinalIgnoreCase));

                _oscillatorPaneManager?.Clear();

                _indicatorRenderer.ClearAll(_avaPlot.Plot);

                foreach (var instance in savedInstances)
                {
                    // Instances whose type has no definition are not added back to the active set.
                    var definition = _indicatorService?.GetDefinition(instance.Type);
                    if (definition != null)
                    {
                        if (savedValuesByInstance.TryGetValue(instance.Id, out var savedValues) &&
                            savedValues.Count > 0 && _currentChartData != null && _currentChartData.Count > 0)
                        {
                            if (savedValues.Count == _currentChartData.Count)
                            {
                                _indicatorService!.CalculateIndicator(instance, _currentChartData);
                            }
                        }

                        _indicatorManager.AddIndicator(instance, definition);

                        // Non-overlay indicators also get an oscillator pane.
                        if (!definition.IsOverlay && _oscillatorPaneManager != null)
                            _oscillatorPaneManager.AddOrUpdateOscillator(instance, definition);
                    }
                }

                foreach (var indicatorVm in _indicatorManager.ActiveIndicators)
                    if (indicatorVm.Instance != null && indicatorVm.Definition != null)
                        _indicatorRenderer.Render(indicatorVm.Instance, indicatorVm.Definition, _avaPlot.Plot);

                _renderCoalescer?.RequestUpdate();
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            _isLoadingIndicators = false;
        }
    }

    /// <summary>
    /// Switches the current symbol. Before the change, drawings and indicators are saved under the
    /// current tab and period; after it, indicators are cleared from the manager and the plot, and
    /// drawings are loaded again. Setting the same symbol does nothing.
    /// </summary>
    public async Task SetCurrentSymbolAsync(string? symbolName)
    {
        if (CurrentSymbol == symbolName) return;

        var previousSymbol = CurrentSymbol;

        if (!string.IsNullOrEmpty(previousSymbol))
            try
            {
                await SaveDrawingsAsync(previousSymbol);
                await SaveIndicatorsAsync(previousSymbol);
            }
            catch (Exception)
            {
            }

        _indicatorManager?.ClearAll();

        if (_indicatorRenderer != null && _avaPlot != null) _indicatorRenderer.ClearAll(_avaPlot.Plot);

        CurrentSymbol = symbolName;
        await LoadDrawingsAsync();
    }

    /// <summary>
    /// Starts SetCurrentSymbolAsync without awaiting it.
    /// </summary>
    public void SetCurrentSymbol(string? symbolName)
    {
        _ = SetCurrentSymbolAsync(symbolName);
    }


    /// <summary>
    /// Creates an indicator of the named type, calculates it on the current candles, caches the
    /// values in the background, adds an oscillator pane for non-overlay types, registers it with
    /// the indicator manager and draws it. It needs candles, and a type with no definition is
    /// dropped before anything is calculated.
    /// </summary>
    private void HandleAddIndicator(string indicatorType)
    {
        if (_indicatorService == null || _indicatorManager == null || _indicatorRenderer == null)
            return;

        if (_currentChartData == null || _currentChartData.Count == 0)
            return;

        try
        {
            var instance = _indicatorService.CreateInstance(indicatorType);
            var definition = _indicatorService.GetDefinition(indicatorType);

            if (definition == null)
                return;

            _indicatorService.CalculateIndicator(instance, _currentChartData);

            if (_indicatorCacheService != null)
            {
                // The cache save runs on the thread pool without being awaited. It reads
                // _currentChartData when it runs and stores that list's count and last bar time.
                if (CurrentSymbolId.IsValid && _currentChartData.Count > 0)
                    Task.Run(async () =>
                    {
                        try
                        {
                            await _indicatorCacheService.SaveIndicatorAsync(
                                CurrentSymbolId,
                                CurrentPeriod,
                                instance,
                                null,
                                _currentChartData.Count,
                                _currentChartData.Last().Time);
                        }
                        catch (Exception)
                        {
                        }
                    });
            }

            if (!definition.IsOverlay && _oscillatorPaneManager != null)
                _oscillatorPaneManager.AddOrUpdateOscillator(instance, definition);

            _indicatorManager.AddIndicator(instance, definition);

            if (_avaPlot != null)
            {
                lock (_avaPlot.Plot.Sync)
                {
                    _indicatorRenderer.Render(instance, definition, _avaPlot.Plot);
                }

                _renderCoalescer?.RequestUpdate();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each call queues a save of the full active indicator set, not just the given instance.
    /// </summary>
    private void OnIndicatorAdded(IndicatorInstance? instance)
    {
        QueueIndicatorSave();
    }
}
