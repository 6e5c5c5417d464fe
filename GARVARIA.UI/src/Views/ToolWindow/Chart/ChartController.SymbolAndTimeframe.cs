using Avalonia;
using Avalonia.Threading;
using global::GARVARIA.Domain.Branding;
using global::GARVARIA.Domain.DTOs;
using global::GARVARIA.Domain.Models;
using global::GARVARIA.Domain.Models.Indicators;
using global::GARVARIA.UI.Services;
using global::GARVARIA.UI.StockModels;
using global::GARVARIA.UI.ViewModels;
using global::GARVARIA.UI.Views.ToolWindow.Chart.Models;
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BriveTra.Core.Models;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public partial class ChartController
    {
        #region Symbol Management

        /// <summary>
        /// Loads a symbol and its chart data from a payload.
        /// </summary>
        /// <param name="payload">Payload containing symbol and chart data.</param>
        public async Task LoadSymbolAndChartAsync(LoadSymbolChartPayload payload)
        {
            int previousPeriod = CurrentPeriod;
            // A non-positive payload period counts as 1, matching CurrentPeriod below; e.g.
            // previous 1 and payload 0 means no period change.
            bool periodChanged = previousPeriod != (payload.Period > 0 ? payload.Period : 1);
            // Computed before CurrentSymbol is replaced, so it names the timeframe being left;
            // null when no symbol was loaded yet, which skips the save below.
            string? previousCompositeId = !string.IsNullOrEmpty(CurrentSymbol)
                ? GetTimeframeCompositeId(CurrentTabId, previousPeriod)
                : null;
            string? previousSymbol = CurrentSymbol;

            // Update state
            CurrentSymbolId = payload.SymbolId;
            CurrentSymbol = payload.SymbolName;
            CurrentPeriod = payload.Period > 0 ? payload.Period : 1;
            _zoomHandler.PeriodMinutes = TimeframeRegistry.GetMinutes(CurrentPeriod);
            EnsureExtendedTimeframeHistoryDownloaded(payload.SymbolId, payload.SymbolName, CurrentPeriod);

            // Initialize chart type
            var settings = ChartStateManager.Instance.GetSettings(payload.SymbolName);
            if (settings.ChartType != _currentChartType)
            {
                _currentChartType = settings.ChartType;
            }

            // Clear oscillator panes if period changed
            if (periodChanged && _oscillatorPaneManager != null)
            {
                // Oscillator panes belong to a timeframe and are cleared only when the period
                // changes, not for a symbol switch on the same period.
                _oscillatorPaneManager.ClearAndResetAllPanes();
            }

            // Capture the current state before the new timeframe replaces it
            var prevDrawingsForSave = SelectableDrawings.ToList();
            var prevChartDataForSave = _currentChartData?.ToList();
            var prevIndicatorsForSave = _indicatorManager?.ActiveIndicators
                .Select(vm => vm.Instance)
                .Where(i => i != null)
                .ToList() ?? new List<IndicatorInstance>();

            // Persist the drawings and indicators for the previous composite ID
            if (periodChanged && previousCompositeId != null)
            {
                // Fire-and-forget: the save runs off the UI thread and is not awaited, and its own
                // catch logs any failure, so an error never surfaces here.
                _ = Task.Run(() => CacheTimeframeToDiskWithIdAsync(
                    previousCompositeId,
                    previousPeriod,
                    prevDrawingsForSave,
                    prevChartDataForSave,
                    prevIndicatorsForSave));
            }

            // Setup plot for new symbol/timeframe
            if ((periodChanged || payload.SymbolName != previousSymbol) && _avaPlot != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SetupPlotForCurrentTimeframe();
                });
            }

            // When the data service holds no candles for the symbol and timeframe yet, they are
            // loaded and drawn; the saved drawings, indicators and view are restored after that.
            if (_currentChartData == null && _chartDataService != null && _avaPlot != null
                && await _chartDataService.LoadLastCandlesAsync(CurrentSymbolId, payload.SymbolName, CurrentPeriod,
                    ChartTimeframeUtilities.GetRecommendedCandleCount(CurrentPeriod)))
            {
                await Dispatcher.UIThread.InvokeAsync(() => SetupPlotForCurrentTimeframe());
                OnSymbolLoaded?.Invoke(payload.SymbolName);
            }
            if (payload.RestoreTimeframeState)
            {
                _ = RestoreTimeframeStateAsyncSafely(payload.SymbolName, CurrentPeriod);
            }

            // Set current symbol to trigger event subscription
            if (payload.SymbolName != previousSymbol)
            {
                SetCurrentSymbol(payload.SymbolName);
            }

            // Clear the overlay once the UI thread is free
            Dispatcher.UIThread.Post(() =>
            {
                ChartRenderOverlay.Hide(this);
            });

            // Cache initial timeframe (defer to avoid blocking UI)
            int restorePeriod = CurrentPeriod;
            string restoreSymbol = payload.SymbolName;
            _ = Task.Run(async () =>
            {
                // The delay lets the plot settle before its axis limits are read for the view
                // state; the check below drops the save if the trader switched symbol or timeframe
                // meanwhile, so a stale period never overwrites the newer one's cache.
                await Task.Delay(500); // Wait for UI to settle
                // Captured values are compared instead of reading the fields later, because both
                // fields can change while this task waits.
                if (CurrentPeriod != restorePeriod || CurrentSymbol != restoreSymbol) return;
                await CacheTimeframeToDiskWithIdAsync(null, restorePeriod);
            });
        }

        #endregion

        #region Period/Timeframe Management

        /// <summary>
        /// Handles period/timeframe changes from the Basic Info panel.
        /// Updates the current period and reloads chart data.
        /// </summary>
        /// <param name="newPeriod">The new period in minutes.</param>
        public async void OnPeriodChanged(int newPeriod)
        {
            // Without a symbol there is nothing to load, and reselecting the same period would
            // only wipe and reload identical state.
            if (string.IsNullOrEmpty(CurrentSymbol) || CurrentPeriod == newPeriod) return;

            int previousPeriod = CurrentPeriod;
            try
            {
                // Copied up front since the fields may change while this method awaits.
                string symbolName = CurrentSymbol!;
                var symbolId = CurrentSymbolId;

                // The period is switched before loading so the zoom handler and history download
                // use the new timeframe; it is restored below if loading fails.
                CurrentPeriod = newPeriod;
                _zoomHandler.PeriodMinutes = TimeframeRegistry.GetMinutes(newPeriod);
                EnsureExtendedTimeframeHistoryDownloaded(symbolId, symbolName, newPeriod);

                // Preserve current drawings before the new timeframe loads
                var prevIndicatorInstances = _indicatorManager?.ActiveIndicators
                    .Select(vm => vm.Instance)
                    .Where(i => i != null)
                    .ToList() ?? new List<IndicatorInstance>();
                var prevDrawings = SelectableDrawings.ToList();
                var prevChartData = _currentChartData?.ToList();
                // The composite ID is built from previousPeriod because CurrentPeriod already
                // holds the new value.
                _ = Task.Run(() => CacheTimeframeToDiskWithIdAsync(
                    GetTimeframeCompositeId(CurrentTabId, previousPeriod),
                    previousPeriod,
                    prevDrawings,
                    prevChartData,
                    prevIndicatorInstances));

                // Clear the previous timeframe's panes and indicators
                _oscillatorPaneManager?.ClearAndResetAllPanes();
                // Indicators are cleared from both the manager and the plot so none of the old
                // timeframe's series stay drawn on the new candles.
                _indicatorManager?.ClearAll();
                if (_indicatorRenderer != null && _avaPlot != null)
                {
                    _indicatorRenderer.ClearAll(_avaPlot.Plot);
                }

                if (_avaPlot != null)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => SetupPlotForCurrentTimeframe());
                }

                // Reload chart data with new period
                if (_chartDataService != null)
                {
                    // Placeholders are excluded, so only real candles reach the chart; up to 500
                    // are requested.
                    bool didLoad = await _chartDataService.LoadLastCandlesAsync(symbolId, symbolName, newPeriod, candleCount: 500);
                    if (didLoad)
                    {
                        _currentChartData = _chartDataService.GetChartData(symbolName, newPeriod);

                        // The new timeframe is cached only when candles arrived; an empty result
                        // leaves the period switched but saves nothing.
                        if (_currentChartData != null && _currentChartData.Count > 0)
                        {
                            // Setup the plot layout for the new timeframe
                            await Dispatcher.UIThread.InvokeAsync(() => SetupPlotForCurrentTimeframe());
                            _ = Task.Run(() => CacheTimeframeToDiskWithIdAsync(null, newPeriod));
                        }
                    }
                    else
                    {
                        // Only a failed load rolls the period back; the cleared indicators and
                        // panes are not restored.
                        CurrentPeriod = previousPeriod;
                    }
                }
            }
            catch (Exception ex)
            {
                // async void has no caller to receive exceptions, so every failure must be caught
                // here or it would reach the dispatcher.
                System.Diagnostics.Debug.WriteLine($"[Chart] Error loading period {newPeriod}m: {ex.Message}");
                if (CurrentPeriod == newPeriod)
                {
                    CurrentPeriod = previousPeriod;
                }
            }
        }

        #endregion

        #region Indicator Persistence

        /// <summary>
        /// Loads the indicators saved for the current timeframe and renders them.
        /// </summary>
        private async Task LoadIndicatorsForCurrentTimeframeAsync()
        {
            if (string.IsNullOrEmpty(CurrentTabId) || _indicatorManager == null || _indicatorService == null || _indicatorRenderer == null || _avaPlot == null) return;
            // Guards against overlapping loads, which would clear and re-add indicators twice; the
            // finally block always resets it.
            if (_isLoadingIndicators) return;

            try
            {
                _isLoadingIndicators = true;

                string compositeId = GetTimeframeCompositeId(CurrentTabId, CurrentPeriod);
                var instances = await _indicatorPersistenceService.LoadIndicatorsAsync(compositeId);
                // Returning before ClearAll keeps whatever indicators are active when nothing was
                // saved for this timeframe.
                if (instances.Count == 0) return;

                _indicatorManager.ClearAll();

                // ToDictionary throws if two definitions share a Type; the catch below would then
                // abandon the whole load.
                var definitions = _indicatorService.GetAllDefinitions().ToDictionary(d => d.Type, d => d);

                // Match saved instances with their definitions off the UI thread
                var processedIndicators = await Task.Run(() => ProcessLoadedIndicators(instances, definitions));

                // Add and render the indicators on the UI thread
                await Dispatcher.UIThread.InvokeAsync(() => ApplyLoadedIndicators(processedIndicators));

                // Oscillator panes take the main chart's horizontal range so their candles line up
                // with it.
                if (_avaPlot != null)
                {
                    var limits = _avaPlot.Plot.Axes.GetLimits(_avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
                    _oscillatorPaneManager?.SynchronizeXAxis(limits.Left, limits.Right);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Chart] LoadIndicatorsForCurrentTimeframeAsync error: {ex.Message}");
            }
            finally
            {
                _isLoadingIndicators = false;
            }
        }

        #endregion

        #region Timeframe Cache

        /// <summary>
        /// Saves the drawings, indicators and view state of a timeframe to disk.
        /// </summary>
        /// <param name="compositeIdOverride">Composite ID to save under; when null it is derived from the period.</param>
        /// <param name="period">The period in minutes.</param>
        /// <param name="capturedDrawings">Drawings to save; the current drawings when null.</param>
        /// <param name="capturedChartData">Chart data used for conversion; the current chart data when null.</param>
        /// <param name="capturedIndicators">Indicators to save; the active indicators when null.</param>
        private async Task CacheTimeframeToDiskWithIdAsync(
            string? compositeIdOverride,
            int period,
            List<SelectableDrawingObject>? capturedDrawings = null,
            List<OHLCData>? capturedChartData = null,
            List<IndicatorInstance>? capturedIndicators = null)
        {
            // Without a symbol the derived ID would be meaningless, but an explicit ID can still
            // be saved.
            if (string.IsNullOrEmpty(CurrentSymbol) && compositeIdOverride == null) return;

            string compositeId = compositeIdOverride ?? GetTimeframeCompositeId(CurrentTabId, period);

            try
            {
                var drawings = capturedDrawings ?? SelectableDrawings.ToList();
                // Drawing coordinates are converted against the chart data they were drawn on; the
                // live data may already belong to another timeframe.
                var chartDataForConversion = capturedChartData ?? _currentChartData;
                var drawingStates = drawings
                    .Select(drawing => DrawingMapper.ToDto(drawing, chartDataForConversion))
                    .ToList();
                await _persistenceService.SaveDrawingsAsync(compositeId, drawingStates);

                var indicators = capturedIndicators ?? (_indicatorManager?.ActiveIndicators
                    .Select(vm => vm.Instance)
                    .Where(i => i != null)
                    .ToList() ?? new List<IndicatorInstance>());
                // An empty indicator list is not written, so an earlier saved set for this ID is
                // kept rather than overwritten with nothing.
                if (indicators.Count > 0)
                {
                    await _indicatorPersistenceService.SaveIndicatorsAsync(compositeId, indicators);
                }

                string cacheFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    Brand.AppDataFolder,
                    TIMEFRAME_CACHE_FOLDER);
                Directory.CreateDirectory(cacheFolder);

                // Drawings and indicators are saved even without a plot; only the view metadata
                // needs axis limits.
                if (_avaPlot == null) return;

                var limits = _avaPlot.Plot.Axes.GetLimits(_avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
                var meta = new
                {
                    ChartType = _currentChartType.ToString(),
                    XMin = limits.Left,
                    XMax = limits.Right,
                    YMin = limits.Bottom,
                    YMax = limits.Top,
                    Timestamp = DateTime.UtcNow
                };

                // One metadata file per composite ID, so a later save replaces the earlier view
                // state.
                string metaPath = Path.Combine(cacheFolder, compositeId + ".meta.json");
                string json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(metaPath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Chart] CacheTimeframeToDiskWithIdAsync error: {ex.Message}");
            }
        }

        #endregion

        #region Timeframe Plot Setup

        /// <summary>
        /// Rebuilds the price series for the current symbol and period from the candles the data
        /// service holds for them (none yet before a load), as the current chart type, and shows
        /// the last 100 bars. Drawings stay on the plot; runs on the UI thread.
        /// </summary>
        private void SetupPlotForCurrentTimeframe()
        {
            if (_avaPlot == null) return;

            var data = string.IsNullOrEmpty(CurrentSymbol) || _chartDataService == null
                ? new List<OHLCData>()
                : _chartDataService.GetChartData(CurrentSymbol, CurrentPeriod);
            _currentChartData = data.Count > 0 ? data : null;

            lock (_avaPlot.Plot.Sync)
            {
                foreach (var plottable in _chartPlottables)
                {
                    _avaPlot.Plot.Remove(plottable);
                }
                _chartPlottables.Clear();
                _candlestickPlot = null;
                _currentChartPlot = null;
                ChartTypeRenderer.RemoveOrphanedChartPlots(_avaPlot.Plot, _avaPlot.Plot.Axes.Right);

                if (data.Count > 0)
                {
                    var result = ChartTypeRenderer.CreateChart(_avaPlot.Plot, _currentChartType, data, CurrentPeriod);
                    _candlestickPlot = result.CandlestickPlot;
                    _currentChartPlot = result.MainPlot;
                    _chartPlottables = new List<IPlottable>(result.AllPlottables);
                    _lastCandleTime = data[^1].Time;

                    int visibleBars = Math.Min(100, data.Count);
                    _avaPlot.Plot.Axes.SetLimitsX(data.Count - visibleBars, data.Count - 1, _avaPlot.Plot.Axes.Bottom);
                    _avaPlot.Plot.Axes.AutoScaleY(_avaPlot.Plot.Axes.Right);
                }
            }

            _avaPlot.Refresh();
        }

        /// <summary>
        /// Pairs saved indicator instances with their definitions and calculates them on the
        /// current candles (runs off the UI thread). Instances without a definition, or whose
        /// calculation throws, are left out.
        /// </summary>
        private List<(IndicatorInstance Instance, IndicatorDefinition Definition)> ProcessLoadedIndicators(
            List<IndicatorInstance> instances,
            Dictionary<string, IndicatorDefinition> definitions)
        {
            var processed = new List<(IndicatorInstance, IndicatorDefinition)>();
            var chartData = _currentChartData;
            foreach (var instance in instances)
            {
                if (!definitions.TryGetValue(instance.Type, out var definition)) continue;
                try
                {
                    if (chartData != null && chartData.Count > 0)
                    {
                        _indicatorService?.CalculateIndicator(instance, chartData);
                    }
                    processed.Add((instance, definition));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[Chart] Indicator {instance.Type} failed to calculate: {ex.Message}");
                }
            }
            return processed;
        }

        /// <summary>
        /// Adds processed indicators to the manager, gives non-overlay ones an oscillator pane and
        /// renders them on the main plot (UI thread).
        /// </summary>
        private void ApplyLoadedIndicators(List<(IndicatorInstance Instance, IndicatorDefinition Definition)> processed)
        {
            if (_avaPlot == null || _indicatorManager == null || _indicatorRenderer == null) return;

            foreach (var (instance, definition) in processed)
            {
                if (!definition.IsOverlay && _oscillatorPaneManager != null)
                {
                    _oscillatorPaneManager.AddOrUpdateOscillator(instance, definition);
                }

                _indicatorManager.AddIndicator(instance, definition);

                lock (_avaPlot.Plot.Sync)
                {
                    _indicatorRenderer.Render(instance, definition, _avaPlot.Plot);
                }
            }

            _renderCoalescer?.RequestUpdate();
        }

        #endregion
    }
}
