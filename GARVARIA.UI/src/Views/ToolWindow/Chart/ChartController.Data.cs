/*
 * Feeds live M1 candles into the displayed chart, restores timeframe state after a short delay,
 * and asks once per symbol and period for higher-timeframe history built from M1 data.
 * UpdateM1ChartData drops candles for other symbols or periods. On the UI thread, under the plot's
 * Sync lock, it decides whether a candle starts a new bar or replaces the live last bar. It can
 * then sync with the data service, rebuild the chart plottables, re-render drawings, update
 * indicators and scroll. _currentChartData, _lastCandleTime and the plottable references are
 * shared across these steps. TryRequestExtendedTfHistory de-duplicates requests through
 * _extendedTfDownloadedKeys under _extendedTfDownloadGate and removes a key on failure so the
 * request can be retried.
 */
namespace GARVARIA.UI.Views.ToolWindow.Chart;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using Domain.Models;
using ScottPlot;
using BriveTra.Core.Models.ValueObject;

public partial class ChartController
{
    // Tick grid mode and the symbols (SymbolId hash codes) requested in it; only then does
    // TryRequestExtendedTfHistory ask for M1-aggregated higher timeframes.
    private bool _tickGridMode;
    private readonly HashSet<int> _tickGridRequested = new();

    #region M1 Data Updates

    private bool IsSameSymbol(SymbolId symbolId) => CurrentSymbolId == symbolId;

    /// <summary>
    /// M1 grafik verilerini günceller (SymbolId ile).
    /// </summary>
    public void UpdateM1ChartData(SymbolId symbolId, string symbolName, OHLCData candle)
    {
        // A missing plot, an invalid symbol id or a null candle is dropped without any notice.
        if (_avaPlot == null || !symbolId.IsValid || candle == null)
        {
            return;
        }

        // Sadece şu anki sembol ve M1 periyodunda çalış
        if (!IsSameSymbol(symbolId) || CurrentPeriod != ChartConstants.TIMEFRAME_M1)
        {
            return;
        }

        // Post only queues the work, so this method returns before the candle is applied; every
        // later read of shared state happens on the UI thread.
        Dispatcher.UIThread.Post(async () =>
        {
            List<OHLCData>? chartData = null;
            bool isNewBar = false;
            bool shouldSync = false;
            bool shouldRedraw = false;

            try
            {
                if (_avaPlot != null)
                {
                    lock (_avaPlot.Plot.Sync)
                    {
                        // Grafik verisi boşsa servisten yükle
                        if (_currentChartData == null || _currentChartData.Count == 0)
                        {
                            _currentChartData = _chartDataService?.GetChartData(CurrentSymbol, CurrentPeriod);
                            if (_currentChartData != null && _currentChartData.Count > 0)
                            {
                                OnSymbolLoaded?.Invoke(CurrentSymbol);
                            }
                            // Returning here means the incoming candle is neither merged nor drawn
                            // in this pass; only the service data is cached.
                            return;
                        }

                        // Works on a copy so the list the renderer holds changes only when it is
                        // reassigned to _currentChartData.
                        chartData = new List<OHLCData>(_currentChartData);
                        int last = chartData.Count - 1;
                        var prev = chartData[last];

                        // A new bar must be strictly later than both the last cached bar and
                        // _lastCandleTime: with both at 10:05, a 10:06 candle is a new bar, and a
                        // second 10:06 candle then takes the equality branch.
                        isNewBar = candle.Time > prev.Time && candle.Time > _lastCandleTime;
                        if (isNewBar)
                        {
                            shouldSync = true;
                            shouldRedraw = true;
                            _lastCandleTime = candle.Time;
                            // Clearing the flag on the first new bar lets later same-bar updates
                            // be applied again.
                            if (_waitingForNewCandleAfterChartTypeChange)
                            {
                                _waitingForNewCandleAfterChartTypeChange = false;
                            }
                        }
                        else if (candle.Time == prev.Time || candle.Time == _lastCandleTime)
                        {
                            // Aynı bar: son bar canlı mum ile değiştirilir
                            if (_waitingForNewCandleAfterChartTypeChange)
                            {
                                // While waiting after a chart type change, live updates to the
                                // current bar are ignored.
                                return;
                            }
                            chartData[last] = candle;
                            _currentChartData = chartData;
                            shouldRedraw = true;
                        }
                        else
                        {
                            // Candles older than the last bar are discarded.
                            return;
                        }
                    }
                }

                // For a new bar the service is synced first and its data is preferred when it
                // holds at least two candles, trimmed to the newest 1000; 1250 candles lose the
                // first 250.
                if (shouldSync && _chartDataService != null && CurrentSymbolId.IsValid)
                {
                    await _chartDataService.SyncLatestCandleAsync(CurrentSymbolId, CurrentSymbol, CurrentPeriod);

                    var syncedData = _chartDataService.GetChartData(CurrentSymbol, CurrentPeriod);
                    if (syncedData != null && syncedData.Count >= 2)
                    {
                        chartData = new List<OHLCData>(syncedData);
                        if (chartData.Count > 1000)
                        {
                            chartData.RemoveRange(0, chartData.Count - 1000);
                        }
                    }
                    else if (_avaPlot != null)
                    {
                        lock (_avaPlot.Plot.Sync)
                        {
                            // Without usable synced data, the new candle is appended to the local
                            // copy instead.
                            chartData?.Add(candle);
                        }
                    }
                }
                else if (shouldSync && _avaPlot != null)
                {
                    lock (_avaPlot.Plot.Sync)
                    {
                        chartData?.Add(candle);
                    }
                }

                if (shouldRedraw && _avaPlot != null)
                {
                    lock (_avaPlot.Plot.Sync)
                    {
                        if (chartData == null)
                        {
                            return;
                        }

                        // Commits the updated list before the chart is rebuilt from it.
                        _currentChartData = chartData;

                        foreach (var plottable in _chartPlottables)
                        {
                            // Exceptions from a single Remove are ignored so the remaining
                            // plottables are still removed.
                            try { _avaPlot.Plot.Remove(plottable); } catch { }
                        }
                        _chartPlottables.Clear();
                        _candlestickPlot = null;
                        _currentChartPlot = null;

                        // Clears leftover chart plots on the right axis so the rebuilt chart does
                        // not stack on old ones.
                        ChartTypeRenderer.RemoveOrphanedChartPlots(_avaPlot.Plot, _avaPlot.Plot.Axes.Right);
                        var result = ChartTypeRenderer.CreateChart(_avaPlot.Plot, _currentChartType, chartData, CurrentPeriod);

                        _candlestickPlot = result.CandlestickPlot;
                        _currentChartPlot = result.MainPlot;
                        // These references are what the next rebuild removes.
                        _chartPlottables = new List<IPlottable>(result.AllPlottables);

                        // Seçilebilir çizimleri yeniden çiz
                        if (SelectableDrawings.Count > 0)
                        {
                            // Only visible drawings are rendered again onto the rebuilt plot.
                            foreach (var selectableDrawing in SelectableDrawings)
                            {
                                if (selectableDrawing.DrawingSettings.IsVisible)
                                {
                                    selectableDrawing.Render(_avaPlot);
                                }
                            }
                        }
                    }
                }

                // Indicators are recalculated only when a bar closes, not on every tick; the
                // notification is queued as a separate UI-thread post.
                if (isNewBar && chartData != null && _indicatorManager != null && _indicatorService != null)
                {
                    UpdateIndicatorValues(chartData);
                    Dispatcher.UIThread.Post(() =>
                        _bridge.NotifyChartState(ChartState.IndicatorsUpdated, true));
                }

                // Auto-scroll takes priority and sticky tick scrolls on every update, while sticky
                // candle scrolls only when a new bar starts.
                if (IsAutoScrollEnabled)
                {
                    ForceScrollToEnd();
                }
                else if (_stickyTickEnabled)
                {
                    ScrollToEnd();
                }
                else if (_stickyCandleEnabled && isNewBar)
                {
                    ScrollToEnd();
                }

                // Refresh only when data changed, so ignored or older ticks cost no redraw.
                if (shouldRedraw && _avaPlot != null)
                {
                    _avaPlot?.Refresh();
                }
            }
            catch
            {
            }
        });
    }

    #endregion

    #region Private Methods

    private async Task RestoreTimeframeStateAsyncSafely(string restoreSymbol, int restorePeriod)
    {
        try
        {
            // The 150 ms wait gives a symbol switch time to happen; if the symbol is no longer
            // restoreSymbol by ordinal comparison, the restore is skipped.
            await Task.Delay(150);

            if (string.Equals(CurrentSymbol, restoreSymbol, StringComparison.Ordinal))
            {
                await LoadTimeframeStateAsync(restorePeriod);
            }
        }
        catch
        {
        }
    }

    #endregion

    #region Timeframe Cache (SymbolId bazlı)

    /// <summary>
    /// Extended-TF (MN1/W1/D1) eksikse bu sembol için M1'den toplanmış
    /// veriyi bir kez ister; sonuç grafiğe aktarılır.
    /// </summary>
    private void TryRequestExtendedTfHistory(SymbolId symbolId, string nameForLog, int period)
    {
        // No request without a symbol name, since the result is matched against CurrentSymbol by
        // that name.
        if (string.IsNullOrEmpty(nameForLog))
        {
            return;
        }

        // Requests are made only in tick grid mode and only for symbol hash codes registered in
        // _tickGridRequested.
        if (!_tickGridMode || !_tickGridRequested.Contains(symbolId.GetHashCode()))
        {
            return;
        }

        if (period != ChartConstants.TIMEFRAME_MN1
            && period != ChartConstants.TIMEFRAME_W1
            && period != ChartConstants.TIMEFRAME_D1)
        {
            return;
        }

        // The key pairs the symbol hash with the period, so each symbol and timeframe combination
        // is requested at most once.
        string key = symbolId.GetHashCode() + "|" + period;
        lock (_extendedTfDownloadGate)
        {
            // Add returns false when the key is present, which stops duplicate requests.
            if (!_extendedTfDownloadedKeys.Add(key))
            {
                return;
            }
        }

        // Runs on the thread pool without being awaited, so callers are never blocked.
        _ = Task.Run(async () =>
        {
            try
            {
                var data = await _chartDataService
                    .EnsureAggregatedFromM1Async(symbolId, nameForLog, period, 50_000)
                    .ConfigureAwait(false);

                // The result is applied only if the user still views the same symbol and period;
                // the render coalescer then redraws.
                if (data.Count > 0 && CurrentSymbol == nameForLog && CurrentPeriod == period)
                {
                    _currentChartData = data;
                    _renderCoalescer?.RequestUpdate();
                }
            }
            catch
            {
                lock (_extendedTfDownloadGate)
                {
                    // Removing the key after a failure lets a later call try the download again.
                    _extendedTfDownloadedKeys.Remove(key);
                }
            }
        });
    }

    #endregion
}
