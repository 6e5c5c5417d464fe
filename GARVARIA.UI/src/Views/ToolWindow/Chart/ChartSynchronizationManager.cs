/*
 * Keeps a registry of ScottPlot charts keyed by string ids and copies axis limits from one source
 * chart to all the others. It then passes the ids of the changed charts to a BatchChartRenderer,
 * which redraws them. Registering a chart also registers a callback with the renderer under the
 * same id, and that callback calls the chart's Refresh. The three sync methods differ only in what
 * they copy: X only, Y only, or both. Each holds the target plot's Sync lock while it reads and
 * sets limits. A sync call that arrives while another one is running is dropped.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Infrastructure.Rendering;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public class ChartSynchronizationManager : IDisposable
    {
        /// <summary>
        /// Registering an id that already exists replaces its entry rather than adding a second
        /// one.
        /// </summary>
        private readonly Dictionary<string, ChartInfo> _charts = new();
        /// <summary>
        /// Created and disposed by this manager. Its callbacks refer to the AvaPlot controls
        /// registered here.
        /// </summary>
        private readonly BatchChartRenderer _batchRenderer = new();
        /// <summary>
        /// The only guard against overlapping syncs; it is cleared in each sync method's finally
        /// block. Marked volatile so reads from other threads, such as IsSyncing, see the latest
        /// value.
        /// </summary>
        private volatile bool _isProcessingSync;
        private const string MAIN_CHART_ID = "main";

        /// <summary>
        /// A null displayName falls back to chartId, but the default "" is kept as an empty name.
        /// The renderer callback holds this avaPlot instance and is registered for new and existing
        /// ids alike. Only new ids are logged.
        /// </summary>
        public void RegisterChart(string chartId, AvaPlot avaPlot, string displayName = "")
        {
            var hadChart = _charts.ContainsKey(chartId);
            _charts[chartId] = new ChartInfo
            {
                Name = displayName ?? chartId,
                AvaPlot = avaPlot
            };
            _batchRenderer.RegisterChart(chartId, () => avaPlot.Refresh());
            if (!hadChart)
            {
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] Chart rejestrowany: {chartId} (display: {displayName}), charts count: {_charts.Count}");
            }
        }

        /// <summary>
        /// Unknown ids are ignored, and the renderer registration is removed only for a chart known
        /// here.
        /// </summary>
        public void UnregisterChart(string chartId)
        {
            if (_charts.Remove(chartId))
            {
                _batchRenderer.UnregisterChart(chartId);
            }
        }

        /// <summary>
        /// The source chart is left untouched, and each other chart gets the source's left and
        /// right but keeps its own bottom and top. For example, source 50..150 and a target at
        /// 0..100 by 20..80 give the target 50..150 by 20..80. An unregistered source id is logged
        /// and nothing changes.
        /// </summary>
        public void SyncXAxis(string sourceChartId, AxisLimits sourceLimits)
        {
            if (_isProcessingSync)
                return;
                
            if (!_charts.ContainsKey(sourceChartId))
            {
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncXAxis WARNING: sourceChartId '{sourceChartId}' nie jest zarejestrowany!");
                return;
            }
            
            try
            {
                // Set inside the try, so the finally block clears it even when the loop throws.
                _isProcessingSync = true;
                var sourceChart = _charts[sourceChartId];
                var chartsToUpdate = new List<string>();
                
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncXAxis: sourceChartId={sourceChartId}, X Start={sourceLimits.Left}, X End={sourceLimits.Right}, charts to sync: {_charts.Count - 1}");
                
                foreach (var (chartId, chart) in _charts)
                {
                    if (chartId == sourceChartId) continue;
                    if (chart.AvaPlot == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncXAxis WARNING: Chart {chartId} ma null AvaPlot!");
                        continue;
                    }
                    
                    try
                    {
                        // The lock keeps the read and the write together against other code that
                        // locks the same plot.
                        lock (chart.AvaPlot.Plot.Sync)
                        {
                            var plot = chart.AvaPlot.Plot;
                            var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                            
                            plot.Axes.SetLimits(
                                sourceLimits.Left, sourceLimits.Right,
                                currentLimits.Bottom, currentLimits.Top,
                                plot.Axes.Bottom, plot.Axes.Right);
                        }
                        
                        // Only charts whose limits were set without an exception are queued for
                        // rendering.
                        chartsToUpdate.Add(chartId);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncXAxis ERROR dla {chartId}: {ex.Message}");
                    }
                }
                
                // When no chart was updated, for example when only the source is registered, no
                // render is requested.
                if (chartsToUpdate.Count > 0)
                {
                    _batchRenderer.RequestBatchRender(chartsToUpdate);
                    System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncXAxis: zsynchronizowano {chartsToUpdate.Count} wykresów");
                }
            }
            finally
            {
                _isProcessingSync = false;
            }
        }


        /// <summary>
        /// Mirror of SyncXAxis: each target keeps its own left and right and takes the source's
        /// bottom and top. For example, source Y 10..90 and a target at 0..100 by 20..80 give the
        /// target 0..100 by 10..90.
        /// </summary>
        public void SyncYAxis(string sourceChartId, AxisLimits sourceLimits)
        {
            if (_isProcessingSync)
                return;
                
            if (!_charts.ContainsKey(sourceChartId))
            {
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncYAxis WARNING: sourceChartId '{sourceChartId}' nie jest zarejestrowany!");
                return;
            }
            
            try
            {
                _isProcessingSync = true;
                var sourceChart = _charts[sourceChartId];
                var chartsToUpdate = new List<string>();
                
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncYAxis: sourceChartId={sourceChartId}, Y Min={sourceLimits.Bottom}, Y Max={sourceLimits.Top}, charts to sync: {_charts.Count - 1}");
                
                foreach (var (chartId, chart) in _charts)
                {
                    if (chartId == sourceChartId) continue;
                    if (chart.AvaPlot == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncYAxis WARNING: Chart {chartId} ma null AvaPlot!");
                        continue;
                    }
                    
                    try
                    {
                        lock (chart.AvaPlot.Plot.Sync)
                        {
                            var plot = chart.AvaPlot.Plot;
                            var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                            
                            plot.Axes.SetLimits(
                                currentLimits.Left, currentLimits.Right,
                                sourceLimits.Bottom, sourceLimits.Top,
                                plot.Axes.Bottom, plot.Axes.Right);
                        }
                        
                        chartsToUpdate.Add(chartId);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncYAxis ERROR dla {chartId}: {ex.Message}");
                    }
                }
                
                if (chartsToUpdate.Count > 0)
                {
                    _batchRenderer.RequestBatchRender(chartsToUpdate);
                    System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncYAxis: zsynchronizowano {chartsToUpdate.Count} wykresów");
                }
            }
            finally
            {
                _isProcessingSync = false;
            }
        }


        /// <summary>
        /// Copies all four limits, so each target's current limits are not read. Source 50..150 by
        /// 10..90 makes every other chart exactly 50..150 by 10..90, on its bottom and right axes.
        /// </summary>
        public void SyncBothAxes(string sourceChartId, AxisLimits sourceLimits)
        {
            if (_isProcessingSync)
                return;
                
            if (!_charts.ContainsKey(sourceChartId))
            {
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncBothAxes WARNING: sourceChartId '{sourceChartId}' nie jest zarejestrowany!");
                return;
            }
            
            try
            {
                _isProcessingSync = true;
                var sourceChart = _charts[sourceChartId];
                var chartsToUpdate = new List<string>();
                
                System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncBothAxes: sourceChartId={sourceChartId}, X Start={sourceLimits.Left}, X End={sourceLimits.Right}, Y Min={sourceLimits.Bottom}, Y Max={sourceLimits.Top}, charts to sync: {_charts.Count - 1}");
                
                foreach (var (chartId, chart) in _charts)
                {
                    if (chartId == sourceChartId) continue;
                    if (chart.AvaPlot == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncBothAxes WARNING: Chart {chartId} ma null AvaPlot!");
                        continue;
                    }
                    
                    try
                    {
                        lock (chart.AvaPlot.Plot.Sync)
                        {
                            var plot = chart.AvaPlot.Plot;
                            plot.Axes.SetLimits(
                                sourceLimits.Left, sourceLimits.Right,
                                sourceLimits.Bottom, sourceLimits.Top,
                                plot.Axes.Bottom, plot.Axes.Right);
                        }
                        
                        chartsToUpdate.Add(chartId);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncBothAxes ERROR dla {chartId}: {ex.Message}");
                    }
                }
                
                if (chartsToUpdate.Count > 0)
                {
                    _batchRenderer.RequestBatchRender(chartsToUpdate);
                    System.Diagnostics.Debug.WriteLine($"[ChartSynchronizationManager] SyncBothAxes: zsynchronizowano {chartsToUpdate.Count} wykresów");
                }
            }
            finally
            {
                _isProcessingSync = false;
            }
        }

        /// <summary>
        /// Returns null for an unknown id, a null AvaPlot, or an exception while reading, which is
        /// swallowed.
        /// </summary>
        public AxisLimits? GetChartLimits(string chartId)
        {
            if (_charts.TryGetValue(chartId, out var chart) && chart.AvaPlot != null)
            {
                try
                {
                    lock (chart.AvaPlot.Plot.Sync)
                    {
                        return chart.AvaPlot.Plot.Axes.GetLimits(
                            chart.AvaPlot.Plot.Axes.Bottom,
                            chart.AvaPlot.Plot.Axes.Right);
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// True only while one of the three sync methods is running.
        /// </summary>
        public bool IsSyncing => _isProcessingSync;
        public int ChartCount => _charts.Count;

        /// <summary>
        /// Returns the dictionary's live key collection, not a copy. Enumerating it while charts
        /// are registered or removed throws InvalidOperationException.
        /// </summary>
        public IEnumerable<string> GetChartIds() => _charts.Keys;

        /// <summary>
        /// Only empties the chart registry. The callbacks registered with _batchRenderer are not
        /// removed here.
        /// </summary>
        public void ClearAll()
        {
            _charts.Clear();
        }

        /// <summary>
        /// Disposes the renderer only and leaves the chart registry as it is.
        /// </summary>
        public void Dispose()
        {
            _batchRenderer?.Dispose();
        }

        /// <summary>
        /// Registry entry that pairs a display name with its plot control. The sync loops skip an
        /// entry with a null AvaPlot and log a warning.
        /// </summary>
        private class ChartInfo
        {
            public string Name { get; set; } = string.Empty;
            public AvaPlot? AvaPlot { get; set; }
            public bool IsSyncing { get; set; }
        }
    }
}
