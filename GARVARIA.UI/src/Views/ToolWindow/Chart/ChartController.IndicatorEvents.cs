/*
 * Handles indicator events, teardown, background history downloads and symbol reloads for the
 * chart controller. Indicator events change the renderer's plottables inside the Plot.Sync lock,
 * ask the render coalescer for a redraw and then queue an indicator save. A symbol load clears the
 * plot and keeps a snapshot of the active indicators. It then loads fresh candles, rebuilds the
 * main series and recalculates and re-adds each saved indicator before re-rendering drawings.
 * Dispose flushes pending saves with bounded waits before disposing timers and coalescers.
 * Extended-history downloads are deduplicated through a static key set shared by every controller
 * instance.
 */
using Avalonia;
using Avalonia.Input;
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models.Trading;
using GARVARIA.Infrastructure.Rendering;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.StockModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public partial class ChartController
{
    /// <summary>
    /// Only ScottPlotIndicatorRenderer exposes an indicator's plottables, so other renderers just
    /// get Clear(instanceId). Removing them from the plot and clearing the renderer happen inside
    /// one Plot.Sync lock, so a render pass never sees a half-removed indicator.
    /// </summary>
    private void OnIndicatorRemoved(Guid instanceId)
    {
        if (_indicatorRenderer != null && _avaPlot != null)
        {
            var plottables = _indicatorRenderer is ScottPlotIndicatorRenderer sp
                ? sp.GetPlottables(instanceId)
                : null;
            lock (_avaPlot.Plot.Sync)
            {
                if (plottables != null)
                    foreach (var p in plottables)
                        _avaPlot.Plot.Remove(p);
                _indicatorRenderer.Clear(instanceId);
            }
            _renderCoalescer?.RequestUpdate();
        }

        // Runs even when the renderer or plot is missing, so the indicator's oscillator pane is
        // still dropped.
        if (_oscillatorPaneManager != null)
            _oscillatorPaneManager.RemoveOscillator(instanceId);

        // Queued on every path, including when neither the renderer nor the pane manager exists.
        QueueIndicatorSave();
    }

    /// <summary>
    /// Only toggles visibility through the renderer; values are not recalculated. The save is
    /// queued even when there is no renderer.
    /// </summary>
    private void OnIndicatorVisibilityChanged(Guid instanceId, bool isVisible)
    {
        if (_indicatorRenderer != null && _avaPlot != null)
        {
            _indicatorRenderer.UpdateVisibility(instanceId, isVisible);
            _renderCoalescer?.RequestUpdate();
        }
        QueueIndicatorSave();
    }

    /// <summary>
    /// Recalculates one instance against the current candles and starts a background cache write.
    /// It then re-renders every active indicator, not just this one.
    /// </summary>
    private void OnIndicatorUpdated(IndicatorInstance instance)
    {
        if (_indicatorService == null || _indicatorRenderer == null || _currentChartData == null)
            return;

        _indicatorService.CalculateIndicator(instance, _currentChartData);

        // The Count > 0 check guards Last(), which would throw on an empty series. For example,
        // with 500 candles the cache gets a count of 500 and the time of the 500th candle.
        if (_indicatorCacheService != null && CurrentSymbolId.IsValid && _currentChartData.Count > 0)
        {
            // Fire-and-forget: any exception from the cache write is caught inside the task, so
            // the UI path continues.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _indicatorCacheService.SaveIndicatorAsync(
                        CurrentSymbolId, CurrentPeriod, instance,
                        null, _currentChartData.Count, _currentChartData.Last().Time);
                }
                catch (Exception)
                {
                }
            });
        }

        RenderIndicators();
        QueueIndicatorSave();
    }

    private void RenderIndicators()
    {
        // Returns quietly if the manager, renderer, data or plot is not yet set.
        if (_indicatorManager == null || _indicatorRenderer == null || _currentChartData == null || _avaPlot == null)
            return;

        lock (_avaPlot.Plot.Sync)
        {
            foreach (var ivm in _indicatorManager.ActiveIndicators)
            {
                // Skips entries missing either the instance or the definition, because Render
                // needs both.
                if (ivm.Instance == null || ivm.Definition == null) continue;
                _indicatorRenderer.Render(ivm.Instance, ivm.Definition, _avaPlot.Plot);
            }
        }

        // The redraw is requested after the lock is released.
        _renderCoalescer?.RequestUpdate();
    }

    private void OnIndicatorSettingsRequested(IndicatorInstance instance, IndicatorDefinition definition)
    {
        // Edits are made on the view model. On save, the edited instance goes to the indicator
        // manager, which in turn drives OnIndicatorUpdated through its own events.
        var viewModel = new IndicatorSettingsViewModel();
        viewModel.Initialize(instance, definition);

        var window = new IndicatorSettingsView { DataContext = viewModel };
        window.CanMaximize = false;
        window.CanMinimize = false;

        viewModel.OnSaveRequested += updatedInstance =>
        {
            _indicatorManager?.UpdateIndicator(updatedInstance);
        };

        viewModel.OnCloseRequested += () =>
        {
            window.Close();
        };

        // Opens as a modal dialog owned by the main window when a classic desktop lifetime with a
        // main window exists. Otherwise the pinning helper shows it.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow != null)
        {
            window.ShowDialog(lifetime.MainWindow);
        }
        else
        {
            Helpers.WindowPinningHelper.ShowPinnedToMain(window);
        }
    }

    // ============================================================
    // DISPOSE
    // ============================================================

    /// <summary>
    /// Tear down the chart controller. Flushes pending state and disposes
    /// timers and the shared render/save coalescers.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribed first, so toolbar actions no longer reach a controller that is being torn
        // down.
        _bridge.OnToolbarAction -= HandleToolbarAction;

        // Flush debounced layout instead of discarding it so the most recent
        // timeframe/indicator/drawing edit survives an immediate app close.
        try
        {
            if (!string.IsNullOrEmpty(CurrentTabId))
            {
                // Blocks for at most 2 seconds. The Wait result is discarded, so a timeout goes
                // unreported.
                _ = CacheTimeframeToDiskWithIdAsync(null, CurrentPeriod).Wait(2000);
            }
        }
        catch (Exception)
        {
        }

        if (!string.IsNullOrEmpty(CurrentSymbol))
        {
            try
            {
                // SAVE: Save to disk immediately
                var saveDrawingsTask = SaveDrawingsAsync(CurrentSymbol);
                // Both saves start before any waiting, so they run concurrently. WaitAny over the
                // single combined task caps the total wait at 500 ms.
                var saveIndicatorsTask = ForceIndicatorSaveAsync();

                // Wait for a BOUNDED time for the disk write to finish
                var allSaves = Task.WhenAll(saveDrawingsTask, saveIndicatorsTask);

                // Avoid blocking the UI thread indefinitely when the app closes.
                // We'll wait a little, but don't block the close path too long.
                Task.WaitAny(new[] { allSaves }, TimeSpan.FromMilliseconds(500));
            }
            catch { }
        }

        // Clear indicator cache for current timeframe (removes stale entries
        // so the next chart load recalculates with proper parameters)
        if (CurrentSymbolId.IsValid && _indicatorCacheService != null)
        {
            try
            {
                // Failures here are swallowed so that the disposals below still run.
                _indicatorCacheService.ClearCacheForSymbol(CurrentSymbolId, CurrentPeriod);
            }
            catch (Exception)
            {
            }
        }

        // Timers and coalescers are disposed only after the save steps above have been started.
        _oscillatorPaneManager?.ClearAll();
        _indicatorUpdateTimer?.Dispose();
        _indicatorRenderTimer?.Dispose();
        _renderCoalescer?.Dispose();
        _indicatorSaveCoalescer?.Dispose();
    }

    // ============================================================
    // TIMEFRAME STATE MANAGEMENT
    // ============================================================
    private void EnsureExtendedTimeframeHistoryDownloaded(SymbolId symbolId, string symbolName, int period)
    {
        // The key is "symbolId_period". HashSet.Add returns false for a key already present, so
        // each key is downloaded once per process across all controllers. On failure the key is
        // removed so a later call retries. On success it stays.
        if (string.IsNullOrEmpty(symbolName))
            return;

        // Only the period codes listed in EXTENDED_HIGHER_TIMEFRAMES qualify.
        if (!EXTENDED_HIGHER_TIMEFRAMES.Contains(period))
            return;

        if (_chartDataService == null)
            return;

        var key = $"{symbolId}_{period}";
        lock (_extendedTfDownloadGate)
        {
            if (!_extendedTfDownloadedKeys.Add(key))
                return;
        }

        var label = GARVARIA.UI.StockModels.TimeframeRegistry.GetLabel(period);
        var nameForLog = symbolName;

        _ = Task.Run(async () =>
        {
            try
            {
                await _chartDataService.DownloadExtendedTimeframeHistoryAsync(symbolId, nameForLog, period);
            }
            catch (Exception)
            {
                lock (_extendedTfDownloadGate)
                {
                    _extendedTfDownloadedKeys.Remove(key);
                }
            }
        });
    }

    // ============================================================
    // LOAD NEW SYMBOL
    // ============================================================
    private async void LoadSymbolInternalAsync(LoadSymbolChartPayload payload)
    {
        // This is an async void method, so the catch below keeps a failed load from escaping to
        // the synchronization context. On error the chart is just refreshed in whatever state it
        // reached.
        try
        {
            lock (_avaPlot.Plot.Sync)
            {
                _avaPlot.Plot.Clear();
                _candlestickPlot = null;
            }

            if (_oscillatorPaneManager != null)
                _oscillatorPaneManager.ClearAndResetAllPanes();

            // Snapshot taken before ClearAll empties ActiveIndicators. The same instances are
            // reused later with recalculated values.
            var savedIndicators = new List<(IndicatorInstance instance, IndicatorDefinition definition)>();
            if (_indicatorManager != null)
            {
                foreach (var ivm in _indicatorManager.ActiveIndicators)
                {
                    if (ivm.Instance != null && ivm.Definition != null)
                        savedIndicators.Add((ivm.Instance, ivm.Definition));
                }
                _indicatorManager.ClearAll();
            }

            if (_indicatorRenderer != null && _avaPlot != null)
                _indicatorRenderer.ClearAll(_avaPlot.Plot);

            // Data and the last-candle time are reset together, so nothing from the previous
            // symbol remains before the load.
            _currentChartData = null;
            _lastCandleTime = DateTime.MinValue;
            _avaPlot?.Refresh();

            // The service data and the indicator cache for this symbol and period are cleared
            // first, so the load of 500 candles below does not reuse stale entries.
            _chartDataService.ClearSymbol(CurrentSymbol, CurrentPeriod);
            if (_indicatorCacheService != null)
                _indicatorCacheService.ClearCacheForSymbol(CurrentSymbolId, CurrentPeriod);

            var loaded = await _chartDataService.LoadLastCandlesAsync(CurrentSymbolId, CurrentSymbol, CurrentPeriod, 500, true);
            // On this early return, and on the empty-data one below, the chart stays empty and the
            // saved indicators are not re-added to the manager.
            if (!loaded)
            {
                _avaPlot?.Refresh();
                return;
            }

            _currentChartData = _chartDataService.GetChartData(CurrentSymbol, CurrentPeriod);
            if (_currentChartData == null || _currentChartData.Count == 0)
            {
                _avaPlot?.Refresh();
                return;
            }

            lock (_avaPlot.Plot.Sync)
            {
                // References are nulled before CreateChart, so a throw there leaves nulls rather
                // than pointers to plottables that Clear already removed.
                _chartPlottables.Clear();
                _candlestickPlot = null;
                _currentChartPlot = null;

                var r = ChartTypeRenderer.CreateChart(
                    _avaPlot.Plot,
                    _currentChartType,
                    _currentChartData,
                    CurrentPeriod);

                _candlestickPlot = r.CandlestickPlot;
                _currentChartPlot = r.MainPlot;
                _chartPlottables = new List<IPlottable>(r.AllPlottables);
            }

            // Recalculate and re-render indicators for the new symbol.
            // Instance metadata is preserved in memory from the step above;
            // values are recalculated against the new candle data.
            if (savedIndicators.Count > 0 && _indicatorService != null && _indicatorRenderer != null)
            {
                foreach (var (instance, definition) in savedIndicators)
                {
                    // Each saved indicator is recalculated against the new candles. Non-overlay
                    // indicators get their pane recreated. Each one is re-registered with the
                    // manager and rendered under its own lock.
                    _indicatorService.CalculateIndicator(instance, _currentChartData);

                    // Re-create oscillator pane for non-overlay indicators
                    if (!definition.IsOverlay && _oscillatorPaneManager != null)
                        _oscillatorPaneManager.AddOrUpdateOscillator(instance, definition);

                    _indicatorManager?.AddIndicator(instance, definition);

                    lock (_avaPlot.Plot.Sync)
                    {
                        _indicatorRenderer.Render(instance, definition, _avaPlot.Plot);
                    }
                }

                // Sync X axis to the newly loaded chart
                if (_avaPlot != null)
                {
                    // Reads the main plot's bottom/right axis limits and pushes them to the
                    // oscillator panes, so they line up with the new chart.
                    var limits = _avaPlot.Plot.Axes.GetLimits(_avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
                    _oscillatorPaneManager?.SynchronizeXAxis(limits.Left, limits.Right);
                }
            }

            if (SelectableDrawings.Count > 0)
            {
                lock (_avaPlot.Plot.Sync)
                {
                    foreach (var drawing in SelectableDrawings)
                    {
                        // Only drawings whose settings mark them visible are rendered.
                        if (drawing.DrawingSettings.IsVisible)
                            drawing.Render(_avaPlot);
                    }
                }
            }

            // Zoom is reset after every plottable exists, so it is computed against the newly
            // loaded data.
            _zoomHandler.ZoomReset(_avaPlot, _currentChartData, 100);
            _avaPlot?.Refresh();
        }
        catch (Exception)
        {
            if (_avaPlot != null)
            {
                _avaPlot?.Refresh();
            }
        }
    }
    #region Helpers

    /// <summary>
    /// Period codes eligible for the background extended-history download.
    /// </summary>
    private static readonly HashSet<int> EXTENDED_HIGHER_TIMEFRAMES =
    [
        16385,
        16388,
        16400,
        16408,
        49153,
        49154,
    ];

    /// <summary>
    /// Static, so shared by every ChartController. It is only touched while holding
    /// _extendedTfDownloadGate.
    /// </summary>
    private static readonly HashSet<string> _extendedTfDownloadedKeys = new();
    private static readonly object _extendedTfDownloadGate = new();
    /// <summary>
    /// A single-permit semaphore shared by every controller instance, allowing one holder at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim _saveSemaphore = new(1, 1);

    #endregion
}

/// <summary>
/// Carries a symbol's name, id, label and period, plus two load flags. Being a struct, it is copied
/// wherever it is passed.
/// </summary>
public struct LoadSymbolChartPayload
{
    public string SymbolName { get; set; }
    public SymbolId SymbolId { get; set; }
    public string SymbolLabel { get; set; }
    public int Period { get; set; }
    public bool RestoreTimeframeState { get; set; }
    public bool Rehydrate { get; set; }
}
}
