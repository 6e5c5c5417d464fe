/*
 * Keeps a main ScottPlot chart, a shared axis control and a list of oscillator charts on the same
 * horizontal range, and batches their redraws. Callers supply the parts through SetMainChart,
 * SetSharedAxis, SetChartData and AddOscillatorChart, or through InitializeSync. The sync methods
 * copy the main chart's left and right limits onto each oscillator while keeping that oscillator's
 * own vertical limits, add the changed charts to a dirty set and request a refresh. Refresh
 * requests are merged through a 16 ms DispatcherTimer: the first request starts it, later ones
 * before the tick are ignored, and the tick redraws each dirty chart once. A YAxisWidthManager
 * receives the same chart registrations and handles Y axis widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.Domain.Models;
using Avalonia.Threading;
using Avalonia.Controls;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public class ChartSyncManager
    {
        /// <summary>
        /// Start null, and Clear sets them back to null, so methods that use them check for null
        /// first.
        /// </summary>
        private AvaPlot _mainChart = null!;
        private SharedAxisControl _sharedAxis = null!;
        /// <summary>
        /// Oscillators in the order they were added; AddOscillatorChart never adds the same
        /// instance twice.
        /// </summary>
        private readonly List<AvaPlot> _oscillatorCharts = new();
        /// <summary>
        /// Re-entrancy guard: while true, AddOscillatorChart skips its immediate alignment and both
        /// SyncAllCharts overloads return at once; each sync clears it in a finally block.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// Main-chart limits last handled by the parameterless SyncAllCharts; they are only
        /// compared once _hasInitialized is true.
        /// </summary>
        private AxisLimits _lastKnownLimits = default!;
        private bool _hasInitialized = false;
        private List<OHLCData> _chartData = null!;
        private readonly YAxisWidthManager _yAxisWidthManager = new();
        /// <summary>
        /// True from the first refresh request until the timer tick or ForceRefresh that serves it;
        /// read and written only under _batchLock.
        /// </summary>
        private bool _batchRefreshPending = false;
        private DispatcherTimer? _refreshThrottleTimer;
        /// <summary>
        /// Charts whose limits changed since the last batch refresh. Because it is a set, a chart
        /// marked several times is redrawn once. It is guarded by _dirtyLock.
        /// </summary>
        private readonly HashSet<AvaPlot> _dirtyCharts = new();
        private readonly object _dirtyLock = new();
        private readonly object _batchLock = new();
        /// <summary>
        /// At 16 ms the timer allows about 60 batch refreshes per second (1000 / 16 = 62.5).
        /// </summary>
        private const int REFRESH_THROTTLE_MS = 16;

        public ChartSyncManager()
        {
            // The timer is created stopped. RequestBatchRefresh starts it and each tick stops it
            // again, so it fires once for each burst of requests. A DispatcherTimer ticks on the
            // UI thread.
            _refreshThrottleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(REFRESH_THROTTLE_MS)
            };
            _refreshThrottleTimer.Tick += OnRefreshThrottleTimerTick;
        }

        /// <summary>
        /// The chart is only stored and passed to the width manager. Oscillators that are already
        /// registered are not realigned until the next sync.
        /// </summary>
        public void SetMainChart(AvaPlot mainChart)
        {
            _mainChart = mainChart;
            _yAxisWidthManager.SetMainChart(mainChart);
        }
        
        public void SetSharedAxis(SharedAxisControl sharedAxis)
        {
            _sharedAxis = sharedAxis;
            _yAxisWidthManager.SetSharedAxis(sharedAxis);
        }

        /// <summary>
        /// Sends the data to the shared axis at once only if the axis is already set. SetSharedAxis
        /// does not send stored data, so an axis set later gets it on the next SyncAllCharts.
        /// </summary>
        public void SetChartData(List<OHLCData> chartData)
        {
            _chartData = chartData;
            if (_sharedAxis != null && chartData != null)
            {
                _sharedAxis.UpdateChartData(chartData);
            }
        }
        
        /// <summary>
        /// A chart that is already in the list is logged and ignored. A new chart is aligned to the
        /// main chart's X range only when a main chart exists and no sync is running. It is marked
        /// dirty but no refresh is requested, so it is redrawn with the next batch refresh.
        /// </summary>
        public void AddOscillatorChart(AvaPlot oscillatorChart)
        {
            System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: próba dodania oscylatora");
            System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: istniejące oscylatory = {string.Join(", ", _oscillatorCharts.Select(c => c.GetHashCode()))}");
            System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: hash oscylatora do dodania = {oscillatorChart.GetHashCode()}");

            if (!_oscillatorCharts.Contains(oscillatorChart))
            {
                _oscillatorCharts.Add(oscillatorChart);
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: OSCYLATOR DODANY, suma = {_oscillatorCharts.Count}");

                _yAxisWidthManager.AddOscillatorChart(oscillatorChart);

                if (_mainChart != null && !_isSyncing)
                {
                    System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: wykonujemy synchronizację dla nowego oscylatora");
                    SyncSingleOscillatorLimits(oscillatorChart);

                    MarkDirty(oscillatorChart);
                }
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] AddOscillatorChart: oscylator JUŻ ISTNIEJE, pomijam");
            }
        }

        /// <summary>
        /// Only a registered chart is also removed from the width manager and the dirty set, which
        /// stops a later batch from redrawing a detached chart.
        /// </summary>
        public void RemoveOscillatorChart(AvaPlot oscillatorChart)
        {
            if (_oscillatorCharts.Remove(oscillatorChart))
            {
                _yAxisWidthManager.RemoveOscillatorChart(oscillatorChart);
                lock (_dirtyLock)
                {
                    _dirtyCharts.Remove(oscillatorChart);
                }
            }
        }
        
        /// <summary>
        /// Reads the main chart's limits on the bottom axis paired with the right Y axis, which is
        /// the axis pair every method here uses.
        /// </summary>
        public void SyncAllCharts()
        {
            if (_mainChart == null || _isSyncing)
                return;
                
            _isSyncing = true;
            try
            {
                var currentLimits = _mainChart.Plot.Axes.GetLimits(
                    _mainChart.Plot.Axes.Bottom,
                    _mainChart.Plot.Axes.Right);
                
                // Only left and right are compared, within 0.001. For example, Left changing from
                // 100.0 to 100.0004 with Right unchanged counts as no change, and a vertical-only
                // zoom is skipped too. The first call always proceeds. Returning here still runs
                // the finally block, which clears _isSyncing.
                if (_hasInitialized && 
                    Math.Abs(currentLimits.Left - _lastKnownLimits.Left) < 0.001 && 
                    Math.Abs(currentLimits.Right - _lastKnownLimits.Right) < 0.001)
                    return;

                // These are stored before the work below. If a later step throws, a retry with the
                // same limits is skipped as unchanged.
                _lastKnownLimits = currentLimits;
                _hasInitialized = true;
                
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] SyncAllCharts: X Start={currentLimits.Left}, X End={currentLimits.Right}, oscillators count={_oscillatorCharts.Count}");
                
                if (_sharedAxis != null && _chartData != null)
                {
                    _sharedAxis.UpdateChartData(_chartData);
                    _sharedAxis.SyncAxisLimits();
                }
                
                // Loops over a copy so that changes to the list cannot break the enumeration.
                foreach (var oscillator in _oscillatorCharts.ToList())
                {
                    SyncSingleOscillatorLimits(oscillator, currentLimits);
                    
                    MarkDirty(oscillator);
                }
                
                // One refresh request covers the main chart, if it was marked, and all the
                // oscillators marked above.
                RequestBatchRefresh();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error syncing charts: {ex.Message}");
            }
            finally
            {
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Sets an explicit X range on the main chart and on every oscillator, and each chart keeps
        /// its own bottom and top. It does not update _lastKnownLimits, so a later parameterless
        /// SyncAllCharts sees the new range as a change and copies it again. A failure outside the
        /// oscillator loop reaches the caller, because there is no catch here.
        /// </summary>
        public void SyncAllCharts(double xMin, double xMax)
        {
            if (_isSyncing)
                return;
                
            _isSyncing = true;
            try
            {
                if (_mainChart != null)
                {
                    var limits = _mainChart.Plot.Axes.GetLimits(_mainChart.Plot.Axes.Bottom, _mainChart.Plot.Axes.Right);
                    _mainChart.Plot.Axes.SetLimits(xMin, xMax, limits.Bottom, limits.Top, 
                                                    _mainChart.Plot.Axes.Bottom, _mainChart.Plot.Axes.Right);
                    MarkDirty(_mainChart);
                }
                

                if (_sharedAxis != null && _chartData != null)
                {
                    _sharedAxis.UpdateChartData(_chartData);
                    _sharedAxis.SyncAxisLimits();
                }
                
                // Each oscillator has its own try, so one chart that throws does not stop the
                // rest.
                foreach (var oscillator in _oscillatorCharts.ToList())
                {
                    try
                    {
                        var limits = oscillator.Plot.Axes.GetLimits(oscillator.Plot.Axes.Bottom, oscillator.Plot.Axes.Right);
                        oscillator.Plot.Axes.SetLimits(xMin, xMax, limits.Bottom, limits.Top,
                                                          oscillator.Plot.Axes.Bottom, oscillator.Plot.Axes.Right);
                        MarkDirty(oscillator);
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error setting oscillator limits: {ex.Message}");
                    }
                }
                

                RequestBatchRefresh();
            }
            finally
            {
                _isSyncing = false;
            }
        }
        
        /// <summary>
        /// Copies only the horizontal range. For example, main Left=0, Right=200 and oscillator
        /// Bottom=-1, Top=1 give the oscillator 0..200 by -1..1. When mainLimits is null, the main
        /// chart is read at call time. Errors are logged and swallowed. The oscillator is not
        /// marked dirty here, so callers must do that.
        /// </summary>
        private void SyncSingleOscillatorLimits(AvaPlot oscillator, AxisLimits? mainLimits = null)
        {
            if (_mainChart == null)
                return;
                
            try
            {
                // Pobierz limity głównego wykresu jeśli nie podano
                var limitsToUse = mainLimits ?? _mainChart.Plot.Axes.GetLimits(
                    _mainChart.Plot.Axes.Bottom,
                    _mainChart.Plot.Axes.Right);

                var oscillatorLimits = oscillator.Plot.Axes.GetLimits(
                    oscillator.Plot.Axes.Bottom,
                    oscillator.Plot.Axes.Right);
                
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] SyncSingleOscillatorLimits: Oscillator Bottom Axis Ticks: {string.Join(", ", oscillator.Plot.Axes.Bottom.TickGenerator.Ticks.Select(t => t.Position))}");
                
                oscillator.Plot.Axes.SetLimits(
                    limitsToUse.Left, limitsToUse.Right,
                    oscillatorLimits.Bottom, oscillatorLimits.Top,
                    oscillator.Plot.Axes.Bottom, oscillator.Plot.Axes.Right);
                    
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] SyncSingleOscillatorLimits: Oscillator Bottom Axis Ticks po synchronizacji: {string.Join(", ", oscillator.Plot.Axes.Bottom.TickGenerator.Ticks.Select(t => t.Position))}");
                    
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error syncing oscillator limits: {ex.Message}");
            }
        }
        

        /// <summary>
        /// Does the same alignment, but also marks the chart dirty and requests a refresh itself.
        /// It ignores _isSyncing and also accepts a chart that is not in _oscillatorCharts.
        /// </summary>
        public void SyncOscillatorAfterRender(AvaPlot oscillator)
        {
            if (_mainChart == null || oscillator == null)
                return;
                
            try
            {

                var mainLimits = _mainChart.Plot.Axes.GetLimits(
                    _mainChart.Plot.Axes.Bottom,
                    _mainChart.Plot.Axes.Right);
                
                var oscillatorLimits = oscillator.Plot.Axes.GetLimits(
                    oscillator.Plot.Axes.Bottom,
                    oscillator.Plot.Axes.Right);
                

                oscillator.Plot.Axes.SetLimits(
                    mainLimits.Left, mainLimits.Right,
                    oscillatorLimits.Bottom, oscillatorLimits.Top,
                    oscillator.Plot.Axes.Bottom, oscillator.Plot.Axes.Right);
                
                MarkDirty(oscillator);
                
                System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] SyncOscillatorAfterRender: zsynchronizowano oscylator z głównym wykresem");
                RequestBatchRefresh();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error syncing oscillator after render: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Null arguments return with nothing changed. The main chart is assigned directly rather
        /// than through SetMainChart, so the width manager keeps the chart it was last given.
        /// </summary>
        public void InitializeSync(AvaPlot mainChart, List<OHLCData> chartData)
        {
            if (mainChart == null || chartData == null)
                return;
                
            _mainChart = mainChart;
            _chartData = chartData;
            

            if (_sharedAxis != null)
            {
                // Runs only if SetSharedAxis was called earlier. Otherwise the shared axis is not
                // set up here.
                _sharedAxis.SyncWithMainChart(mainChart, chartData);
                _sharedAxis.SyncAxisLimits();
            }
            
            // _hasInitialized may still be true from an earlier run, so this call does nothing if
            // the X range matches the stored one within 0.001.
            SyncAllCharts();
            
            System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] InitializeSync: zainicjowano synchronizację z {chartData.Count} punktami danych");
        }
        
        /// <summary>
        /// Returns the manager to its unconfigured state, and IsReady gives false until all three
        /// parts are set again. The timer and its Tick handler are kept, so the instance can be
        /// reused.
        /// </summary>
        public void Clear()
        {
            _mainChart = null;
            _sharedAxis = null;
            _chartData = null;
            _oscillatorCharts.Clear();
            _yAxisWidthManager.Clear();
            _hasInitialized = false;
            lock (_dirtyLock)
            {
                _dirtyCharts.Clear();
            }
            // Stops the timer and clears the pending flag, so the next request starts it again.
            _refreshThrottleTimer?.Stop();
            lock (_batchLock)
            {
                _batchRefreshPending = false;
            }
        }
        
        /// <summary>
        /// Oscillators are not required. It checks only the main chart, the shared axis and the
        /// data.
        /// </summary>
        public bool IsReady()
        {
            return _mainChart != null && _sharedAxis != null && _chartData != null;
        }
        
        public void ReapplyYAxisWidths()
        {
            _yAxisWidthManager.ReapplyAllYAxisWidths();
            System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] ReapplyYAxisWidths: ponownie zastosowano szerokości osi Y");
        }

        /// <summary>
        /// Locked because ExecuteBatchRefresh takes a snapshot of the set and clears it under the
        /// same lock.
        /// </summary>
        private void MarkDirty(AvaPlot chart)
        {
            lock (_dirtyLock)
            {
                _dirtyCharts.Add(chart);
            }
        }

        /// <summary>
        /// Only the first request in a burst starts the timer, and later calls return while one is
        /// pending. The redraw runs at the next tick, about 16 ms later.
        /// </summary>
        private void RequestBatchRefresh()
        {
            lock (_batchLock)
            {
                if (_batchRefreshPending)
                    return;

                _batchRefreshPending = true;
                if (_refreshThrottleTimer != null && !_refreshThrottleTimer.IsEnabled)
                {
                    _refreshThrottleTimer.Start();
                }
            }
        }

        /// <summary>
        /// The timer is stopped first so it acts as a one-shot. The pending flag is cleared before
        /// the redraw, so a request made during ExecuteBatchRefresh starts a new cycle. A tick that
        /// arrives with no pending request does nothing.
        /// </summary>
        private void OnRefreshThrottleTimerTick(object? sender, EventArgs e)
        {
            _refreshThrottleTimer?.Stop();
            
            lock (_batchLock)
            {
                if (!_batchRefreshPending)
                    return;
                _batchRefreshPending = false;
            }

            ExecuteBatchRefresh();
        }

        /// <summary>
        /// Takes a snapshot of the set and clears it under the lock, then calls Refresh outside the
        /// lock. Charts marked during the redraw wait for the next batch. Returns at once when
        /// nothing is dirty.
        /// </summary>
        private void ExecuteBatchRefresh()
        {
            List<AvaPlot> chartsToRefresh;
            lock (_dirtyLock)
            {
                if (_dirtyCharts.Count == 0)
                    return;
                
                chartsToRefresh = _dirtyCharts.ToList();
                _dirtyCharts.Clear();
            }

            int refreshedCount = 0;
            foreach (var chart in chartsToRefresh)
            {
                try
                {
                    // A chart whose Refresh throws is logged and skipped, and the others are still
                    // redrawn.
                    chart.Refresh();
                    refreshedCount++;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ChartSyncManager] ExecuteBatchRefresh exception: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Cancels any pending tick and redraws the dirty charts at once on the calling thread.
        /// </summary>
        public void ForceRefresh()
        {
            _refreshThrottleTimer?.Stop();
            lock (_batchLock)
            {
                _batchRefreshPending = false;
            }
            ExecuteBatchRefresh();
        }
    }
}
