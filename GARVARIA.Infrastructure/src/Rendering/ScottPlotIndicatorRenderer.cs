/*
 * Draws technical indicators onto ScottPlot charts: overlay indicators go onto the main price
 * plot, and the rest go to an oscillator pane per instance, which a caller-supplied provider
 * returns and which is reached only through reflection (GetPlot, Plot, Refresh, GetUserAxisLimits,
 * SetAxisLimits, IsUserInteracting). Each Render call with a Plot context records the instance and
 * definition, so RenderAll can replay them after the chart is rebuilt. The plottables added for
 * each instance and the axis limits last applied to each oscillator are kept in dictionaries keyed
 * by instance id, which Clear, ClearAll and UpdateVisibility read. Oscillators are not drawn on
 * view-only updates, and nothing reaches a pane until SetOscillatorPaneProvider has been called.
 */
using ScottPlot;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// ScottPlot-based indicator renderer
/// Implements indicator rendering using ScottPlot library
/// </summary>
public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
    /// <summary>
    /// Only used through reflection: after a data-driven oscillator render, its
    /// SyncOscillatorAfterRender method is looked up and called with the pane's AvaPlot.
    /// </summary>
    private object? _chartSyncManager; // Use object? to avoid circular dependency with Bramevo.Application
    /// <summary>
    /// Maps an instance id to the root pane object that hosts that oscillator; while it is null,
    /// RenderOscillator returns without drawing anything.
    /// </summary>
    private Func<Guid, object?>? _getOscillatorPane;
    // Every indicator handed to Render, so RenderAll can draw them again on a rebuilt chart.
    private readonly Dictionary<Guid, (IndicatorInstance Instance, IndicatorDefinition Definition)> _renderedIndicators = new();
    
    /// <summary>
    /// 渲染指标
    /// </summary>
    public void Render(IndicatorInstance instance, IndicatorDefinition definition, object chartContext)
    {
        // Forwards with DataUpdate, so oscillators are redrawn too; the ViewUpdate skip only
        // applies when a caller passes that reason explicitly.
        Render(instance, definition, chartContext, RenderReason.DataUpdate);
    }
    
    /// <summary>
    /// 清除指标
    /// </summary>
    public void Clear(Guid instanceId)
    {
        // Forgetting the instance first means a later RenderAll will not bring it back; the
        // plottables are then dropped through the overload that takes a plot, here given null.
        _renderedIndicators.Remove(instanceId);
        Clear(instanceId, null);
    }
    
    /// <summary>
    /// 更新指标可见性
    /// </summary>
    public void UpdateVisibility(Guid instanceId, bool isVisible)
    {
        // Only flips IsVisible on plottables already drawn; it neither redraws nor changes the
        // instance's own IsVisible flag, and an id with no recorded plottables is ignored.
        if (_renderedPlottables.TryGetValue(instanceId, out var plottables))
        {
            foreach (var plottable in plottables)
            {
                plottable.IsVisible = isVisible;
            }
        }
    }
    
    /// <summary>
    /// 清除所有指标
    /// </summary>
    public void ClearAll(object chartContext)
    {
        // Plottables are taken off the plot only when a ScottPlot.Plot is passed; the bookkeeping
        // below is cleared in any case, so a wrong context leaves the drawn items on screen but
        // forgotten.
        if (chartContext is ScottPlot.Plot plot)
        {
            // Remove all rendered plottables
            foreach (var kvp in _renderedPlottables)
            {
                foreach (var plottable in kvp.Value)
                {
                    plot.Remove(plottable);
                }
            }
        }
        
        _renderedPlottables.Clear();
        _indicatorPoints.Clear();
        _renderedIndicators.Clear();
    }

    /// <summary>
    /// Draws every indicator rendered so far again on the given chart, e.g. after its price
    /// plottables were rebuilt for another timeframe or chart type.
    /// </summary>
    public void RenderAll(object chartContext)
    {
        // Copies the values first, because each Render call writes back into _renderedIndicators
        // and the loop must not enumerate a dictionary that is being written to.
        foreach (var (instance, definition) in _renderedIndicators.Values.ToList())
        {
            Render(instance, definition, chartContext, RenderReason.DataUpdate);
        }
    }
    
    /// <summary>
    /// Render indicator with specific reason (called by IndicatorCoordinator)
    /// </summary>
    public void Render(IndicatorInstance instance, IndicatorDefinition definition, object chartContext, RenderReason reason)
    {
        // Only a ScottPlot.Plot is accepted; any other context throws before anything is recorded.
        if (chartContext is not Plot plot)
        {
            throw new ArgumentException("Chart context must be a ScottPlot.Plot instance");
        }

        // Recorded before the visibility check, so a hidden indicator is still replayed by
        // RenderAll and draws once it becomes visible.
        _renderedIndicators[instance.Id] = (instance, definition);

        if (!instance.IsVisible)
        {
            return; // Don't render if indicator is hidden
        }

        // Handle oscillator indicators in oscillator pane
        // Check if indicator is NOT overlay
        if (!definition.IsOverlay)
        {
            // This is an oscillator indicator - render in oscillator pane
            RenderOscillator(instance, definition, plot, reason);
            // Oscillators leave the main plot untouched; they draw on their own pane, and the plot
            // passed in here is not what they draw on.
            return;
        }

        // Clear previous rendering for this instance
        Clear(instance.Id, plot);

        // Add overlay indicator rendering
        if (instance.Series != null && instance.Series.Count > 0)
        {
            // Named series take precedence over the single Values list; when both are empty, the
            // previous drawing has already been cleared and nothing new is added.
            RenderMultiSeries(instance, definition, plot);
        }
        else if (instance.Values != null && instance.Values.Count > 0)
        {
            RenderSingleSeries(instance, definition, plot);
        }
    }

    /// <summary>
    /// Set the provider that returns the oscillator pane for an indicator instance
    /// </summary>
    public void SetOscillatorPaneProvider(Func<Guid, object?> provider)
    {
        // Must be set before any oscillator can appear; RenderOscillator asks it for the pane on
        // every render.
        _getOscillatorPane = provider;
    }

    /// <summary>
    /// Set the chart sync manager used to align oscillator panes with the main chart
    /// </summary>
    public void SetChartSyncManager(object chartSyncManager)
    {
        // Stored as object and called through reflection, so any type with a
        // SyncOscillatorAfterRender method taking one argument will work.
        _chartSyncManager = chartSyncManager;
    }

    /// <summary>
    /// Calculate Y axis limits from the data with padding
    /// </summary>
    private (double Min, double Max) CalculateDataBasedYLimits(List<(DateTime, double?)> data, double paddingPercent = 0.15)
    {
        // Sentinels: if no finite value replaces them, the data had nothing usable and the fixed
        // 0–100 range is returned.
        double min = double.MaxValue;
        double max = double.MinValue;

        foreach (var point in data)
        {
            var value = point.Item2;
            // Nulls, NaN and infinities are skipped, so a series such as [null, 5, NaN, 7] is
            // scaled on 5 and 7 only.
            if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
            {
                min = Math.Min(min, value.Value);
                max = Math.Max(max, value.Value);
            }
        }

        if (min == double.MaxValue || max == double.MinValue)
        {
            return (0, 100);
        }

        double range = max - min;
        // Flat data gets padding from its magnitude: all values 50 give padding max(5, 1) = 5, so
        // 45..55; 0.0005 gives max(0.00025, 1e-05) = 0.00025; 0 gives 1e-05.
        if (range < 1e-10)
        {
            // Flat data - pad around the single value
            double absValue = Math.Abs(min);
            double flatPadding = absValue < 0.001
                ? Math.Max(absValue * 0.5, 1e-05)
                : Math.Max(absValue * 0.1, 1);
            return (min - flatPadding, max + flatPadding);
        }

        double padding = range * paddingPercent;
        // Small ranges get wider padding: 0.2..0.5 has range 0.3, and 15% is 0.045 < 0.1, so
        // padding becomes 0.09, giving 0.11..0.59.
        if (range < 1 && padding < 0.1)
        {
            padding = range * 0.3;
        }

        double yMin = min - padding;
        double yMax = max + padding;

        // Don't go below zero for non-negative data
        if (min >= 0 && max - min > 0)
        {
            // Keeps non-negative data from showing a negative area: 0..10 would pad to -1.5, which
            // is raised to 0, giving 0..11.5.
            yMin = Math.Max(0, yMin);
        }

        return (yMin, yMax);
    }

    /// <summary>
    /// Calculate Y axis limits from several data series with padding
    /// </summary>
    private (double Min, double Max) CalculateDataBasedYLimitsMulti(List<List<(DateTime, double?)>> dataSeries, double paddingPercent = 0.15)
    {
        // Same rules as CalculateDataBasedYLimits, applied to the pooled values of all series, so
        // one shared range covers every line.
        double min = double.MaxValue;
        double max = double.MinValue;

        foreach (var series in dataSeries)
        {
            foreach (var point in series)
            {
                var value = point.Item2;
                if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                {
                    min = Math.Min(min, value.Value);
                    max = Math.Max(max, value.Value);
                }
            }
        }

        // No finite value in any series, including an empty list of series, falls back to 0–100.
        if (min == double.MaxValue || max == double.MinValue)
        {
            return (0, 100);
        }

        double range = max - min;
        // Flat across all series: for example, every value 2 gives padding max(0.2, 1) = 1, so
        // 1..3.
        if (range < 1e-10)
        {
            // Flat data - pad around the single value
            double absValue = Math.Abs(min);
            double flatPadding = absValue < 0.001
                ? Math.Max(absValue * 0.5, 1e-05)
                : Math.Max(absValue * 0.1, 1);
            return (min - flatPadding, max + flatPadding);
        }

        double padding = range * paddingPercent;
        // Series spanning -0.4..0.4 have range 0.8; 15% is 0.12, which is not below 0.1, so
        // padding stays 0.12.
        if (range < 1 && padding < 0.1)
        {
            padding = range * 0.3;
        }

        double yMin = min - padding;
        double yMax = max + padding;

        // Don't go below zero for non-negative data
        if (min >= 0 && max - min > 0)
        {
            yMin = Math.Max(0, yMin);
        }

        return (yMin, yMax);
    }

    /// <summary>
    /// Render oscillator indicator in oscillator pane
    /// </summary>
    private void RenderOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // For oscillator panes, skip ViewUpdate to prevent flickering
        // Only render on DataUpdate (when new data arrives), skip ViewUpdate
        if (reason == RenderReason.ViewUpdate)
        {
            // View-only updates (pan/zoom) leave oscillator panes as they are; only data-driven
            // renders redraw them.
            return;
        }

        if (_getOscillatorPane == null)
        {
            return;
        }

        // The pane is looked up per instance, so each oscillator has its own root pane; a null
        // result means there is no pane to draw on.
        var rootPane = _getOscillatorPane(instance.Id);
        if (rootPane == null)
        {
            return;
        }

        // Get the actual plot from root pane using reflection
        Plot? actualPlot = null;
        // Reflection chain: the pane's GetPlot returns a wrapper whose Plot property holds the
        // ScottPlot.Plot; any exception or missing member abandons this render silently.
        try
        {
            var getPlotMethod = rootPane.GetType().GetMethod("GetPlot");
            if (getPlotMethod != null)
            {
                var panePlot = getPlotMethod.Invoke(rootPane, null);
                if (panePlot != null)
                {
                    // Access the Plot property from PanePlotWrapper using reflection
                    actualPlot = panePlot.GetType().GetProperty("Plot")?.GetValue(panePlot) as Plot;
                }
            }
        }
        catch (Exception)
        {
            return;
        }

        if (actualPlot == null)
        {
            return;
        }

        // Special handling for MACD - it has multiple series (MACD, Signal, Histogram)
        if (instance.Type == "MACD")
        {
            // Dispatch is an exact, case-sensitive match on instance.Type; any type not listed
            // falls through to the generic oscillator renderer.
            RenderMacdOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "RSI")
        {
            RenderRsiOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "WPR")
        {
            RenderWprOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "CCI")
        {
            RenderCciOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "ADX")
        {
            RenderAdxOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "ADXW")
        {
            RenderAdxwOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "TRIX")
        {
            RenderTrixOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "Volume")
        {
            RenderVolumeOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "ATR")
        {
            RenderAtrOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "BearsPower")
        {
            RenderBearsPowerOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "BullsPower")
        {
            RenderBullsPowerOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "ChaikinOscillator")
        {
            RenderChaikinOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "DeMarker")
        {
            RenderDeMarkerOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "ForceIndex")
        {
            RenderForceIndexOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "Momentum")
        {
            RenderMomentumOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "OsMA")
        {
            RenderOsMAOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "RelativeVigorIndex")
        {
            RenderRelativeVigorIndexOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "Stochastic")
        {
            RenderStochasticOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "AccumulationDistribution")
        {
            RenderAccumulationDistributionOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "MoneyFlowIndex")
        {
            RenderMoneyFlowIndexOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "OnBalanceVolume")
        {
            RenderOnBalanceVolumeOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "AcceleratorOscillator")
        {
            RenderAcceleratorOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "AwesomeOscillator")
        {
            RenderAwesomeOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "GatorOscillator")
        {
            RenderGatorOscillator(instance, definition, actualPlot, reason);
        }
        else if (instance.Type == "MarketFacilitationIndex")
        {
            RenderMarketFacilitationIndexOscillator(instance, definition, actualPlot, reason);
        }
        else
        {
            // Generic oscillator rendering for other indicators
            RenderGenericOscillator(instance, definition, actualPlot, reason);
        }

        // Refresh the actual plot using reflection to call Refresh on OscillatorPanePlotWrapper
        try
        {
            // GetPlot is called again to reach the wrapper for its parameterless Refresh, so the
            // pane redraws with what was just added.
            var getPlotMethod = rootPane.GetType().GetMethod("GetPlot");
            if (getPlotMethod != null)
            {
                var panePlot = getPlotMethod.Invoke(rootPane, null);
                if (panePlot != null)
                {
                    // Call Refresh directly on PanePlotWrapper
                    var refreshMethod = panePlot.GetType().GetMethod("Refresh", Type.EmptyTypes);
                    refreshMethod?.Invoke(panePlot, null);
                    
                    // Synchronize X axis after rendering new data (only on DataUpdate)
                    // This ensures oscillator panes maintain the same view range as main chart panes
                    if (_chartSyncManager != null && reason == RenderReason.DataUpdate)
                    {
                        try
                        {
                            // Call SyncOscillatorAfterRender via reflection
                            var syncMethod = _chartSyncManager.GetType().GetMethod("SyncOscillatorAfterRender");
                            // The wrapper must be an Avalonia AvaPlot for syncing; other wrapper
                            // types are refreshed but not aligned with the main chart.
                            if (syncMethod != null && panePlot is ScottPlot.Avalonia.AvaPlot avaPlot)
                            {
                                syncMethod.Invoke(_chartSyncManager, new object[] { avaPlot });
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore sync errors to not block rendering
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Render volume as colored bars in oscillator pane
    /// </summary>
    private void RenderVolumeOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // This check repeats the caller's; it matters only if this method is reached from
        // somewhere else.
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        if (instance.Values == null || instance.Values.Count == 0)
        {
            return;
        }

        // Preserve current view if this indicator was already rendered
        AxisLimits? previousLimits = null;
        // The pane's current limits are read before anything is removed, but only when this
        // instance already drew something; otherwise they would be the pane's initial default
        // view.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // The pane is needed both to read user-set limits and to push the final limits back to it.
        var pane = _getOscillatorPane?.Invoke(instance.Id);

        // Prefer the limits the user set on the pane
        AxisLimits? userLimits = null;
        try
        {
            if (pane != null)
            {
                var getUserLimitsMethod = pane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    userLimits = getUserLimitsMethod.Invoke(pane, null) as AxisLimits?;
                }
            }
        }
        catch (Exception)
        {
        }

        // Limit priority: user-set limits on the pane, then the live limits of an earlier drawing,
        // then the limits cached for this instance, and only then limits computed from the data.
        var limitsToUse = userLimits ?? previousLimits;
        if (!limitsToUse.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            limitsToUse = _oscillatorAxisLimits[instance.Id];
        }

        // Remove previous plottables of this instance
        if (_renderedPlottables.TryGetValue(instance.Id, out var existing))
        {
            // Only this instance's own plottables are removed; anything else on the pane stays,
            // unlike the MACD path, which clears the whole plot.
            foreach (var plottable in existing.ToList())
            {
                plot.Remove(plottable);
            }
            existing.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        var volumes = new double[instance.Values.Count];
        for (int i = 0; i < instance.Values.Count; i++)
        {
            // Missing volumes become 0, and the loop below then draws no bar for them.
            volumes[i] = instance.Values[i].Item2.GetValueOrDefault();
        }

        // Green bar when volume rises, red when it falls
        var bars = new List<Bar>();
        for (int i = 0; i < instance.Values.Count; i++)
        {
            if (volumes[i] > 0)
            {
                // Each bar is compared with the raw previous volume, and equal counts as up: [100,
                // 80, 80, 0, 50] gives green, red, green, no bar, green (50 ≥ 0).
                bool isUp = i == 0 || volumes[i] >= volumes[Math.Max(0, i - 1)];
                // Position is the list index, not the time, so bars line up by index with the
                // other oscillator series; gaps left by zero volumes keep their slots.
                bars.Add(new Bar
                {
                    Position = i,
                    Value = volumes[i],
                    FillColor = isUp ? Colors.Green.WithAlpha(0.6) : Colors.Red.WithAlpha(0.6),
                    LineWidth = 0
                });
            }
        }

        var barPlot = plot.Add.Bars(bars);
        // Drawn against the right Y axis, which the limit reads and writes in this method also
        // use.
        barPlot.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(barPlot);

        if (limitsToUse.HasValue)
        {
            plot.Axes.SetLimits(limitsToUse.Value, plot.Axes.Bottom, plot.Axes.Right);
            // Cached so a later render with no live drawing and no user limits can restore the
            // same view.
            _oscillatorAxisLimits[instance.Id] = limitsToUse.Value;

            try
            {
                var setLimitsMethod = pane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && pane != null)
                {
                    // Pushed back to the pane so its own notion of the user's view matches what
                    // was applied.
                    setLimitsMethod.Invoke(pane, new object[] { limitsToUse.Value });
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // First render with no known limits: Y comes from the volumes with 15% padding, and
            // the current X range is kept as it is.
            var (yMin, yMax) = CalculateDataBasedYLimits(instance.Values, 0.15);
            IAxis bottomAxis = plot.Axes.Bottom;
            plot.Axes.SetLimits(bottomAxis.Min, bottomAxis.Max, yMin, yMax, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Turned off so ScottPlot does not autoscale again on each frame and override the limits
        // chosen above.
        plot.Axes.ContinuouslyAutoscale = false;
    }

    /// <summary>
    /// Render MACD (histogram, MACD line, signal line) in oscillator pane
    /// </summary>
    private void RenderMacdOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // View-only updates never redraw MACD; the existing plottables stay on screen.
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        var pane = _getOscillatorPane?.Invoke(instance.Id);

        // Don't re-render while the user is zooming or panning
        if (pane != null)
        {
            try
            {
                // While the user is zooming or panning, the render is skipped altogether, so the
                // previous drawing stays until the next data update.
                var isInteractingMethod = pane.GetType().GetMethod("IsUserInteracting");
                if (isInteractingMethod != null)
                {
                    if (isInteractingMethod.Invoke(pane, null) is true)
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Preserve current view if this indicator was already rendered
        AxisLimits? previousLimits = null;
        // Read before plot.Clear below, which would otherwise reset what the current view
        // reflects.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Prefer the limits the user set on the pane
        AxisLimits? userLimits = null;
        try
        {
            if (pane != null)
            {
                var getUserLimitsMethod = pane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    userLimits = getUserLimitsMethod.Invoke(pane, null) as AxisLimits?;
                }
            }
        }
        catch (Exception)
        {
        }

        // Same priority as the volume path: user limits, then the live view, then the cached
        // limits; if none exists, autoscale is used further down.
        var limitsToUse = userLimits ?? previousLimits;
        if (!limitsToUse.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            limitsToUse = _oscillatorAxisLimits[instance.Id];
        }

        // Clears the whole pane plot, including any plottables not recorded for this instance; the
        // plot's Sync lock is held so the clear does not overlap a draw that takes the same lock.
        lock (plot.Sync)
        {
            plot.Clear();
        }

        if (_renderedPlottables.TryGetValue(instance.Id, out var existing))
        {
            // The recorded list is only emptied here, since plot.Clear has already taken its items
            // off the plot.
            existing.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Legend text is still set on each line below, but the legend stays hidden.
        plot.Legend.IsVisible = false;

        // Read style settings
        var macdColorName = instance.StyleValues.GetValueOrDefault("MACDLineColor", "Blue")?.ToString() ?? "Blue";
        var signalColorName = instance.StyleValues.GetValueOrDefault("SignalLineColor", "Red")?.ToString() ?? "Red";
        var histogramColorName = instance.StyleValues.GetValueOrDefault("HistogramColor", "Green")?.ToString() ?? "Green";
        var lineStyleName = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        // LineWidth defaults to 2 and is converted from whatever object StyleValues holds, such as
        // a boxed int or a numeric string.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        // Color and line-style names are turned into ScottPlot values by ParseColor and
        // ParseLineStyle.
        var macdColor = ParseColor(macdColorName);
        var signalColor = ParseColor(signalColorName);
        var histogramColor = ParseColor(histogramColorName);
        var linePattern = ParseLineStyle(lineStyleName);

        // Histogram bars
        if (instance.Series.ContainsKey("Histogram"))
        {
            var histogramData = instance.Series["Histogram"];
            var xs = new List<double>();
            var ys = new List<double>();
            // Null histogram points are skipped but keep their index as position, so bar x-values
            // stay aligned with the MACD and signal line indices.
            for (int i = 0; i < histogramData.Count; i++)
            {
                if (histogramData[i].Item2.HasValue)
                {
                    xs.Add(i);
                    ys.Add(histogramData[i].Item2.Value);
                }
            }

            if (xs.Count > 0)
            {
                var bars = new List<Bar>();
                for (int i = 0; i < xs.Count; i++)
                {
                    // Values at or above zero use the configured histogram color; negative bars
                    // are always red at half opacity, whatever the style says.
                    bars.Add(new Bar
                    {
                        Position = xs[i],
                        Value = ys[i],
                        FillColor = ys[i] >= 0 ? histogramColor.WithAlpha(0.5) : Colors.Red.WithAlpha(0.5),
                        LineWidth = 0
                    });
                }

                var barPlot = plot.Add.Bars(bars);
                barPlot.Axes.YAxis = plot.Axes.Right;
                _renderedPlottables[instance.Id].Add(barPlot);
            }
        }

        // MACD line
        if (instance.Series.ContainsKey("MACD"))
        {
            var macdData = instance.Series["MACD"];
            var macdValues = new double[macdData.Count];
            for (int i = 0; i < macdData.Count; i++)
            {
                // Nulls become NaN rather than 0, unlike the volume path, so missing points do not
                // plot as real zero values.
                macdValues[i] = macdData[i].Item2.GetValueOrDefault(double.NaN);
            }

            // A Signal plot places sample i at x = i, matching the bar positions above, so the
            // lines and histogram share one index axis.
            var macdSignal = plot.Add.Signal(macdValues);
            macdSignal.Color = macdColor;
            macdSignal.LineWidth = lineWidth;
            macdSignal.LinePattern = linePattern;
            macdSignal.LegendText = instance.DisplayName + " - MACD";
            macdSignal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(macdSignal);
        }

        // Signal line
        if (instance.Series.ContainsKey("Signal"))
        {
            var signalData = instance.Series["Signal"];
            var signalValues = new double[signalData.Count];
            for (int i = 0; i < signalData.Count; i++)
            {
                signalValues[i] = signalData[i].Item2.GetValueOrDefault(double.NaN);
            }

            var signalLine = plot.Add.Signal(signalValues);
            signalLine.Color = signalColor;
            signalLine.LineWidth = lineWidth;
            signalLine.LinePattern = linePattern;
            signalLine.LegendText = instance.DisplayName + " - Signal";
            signalLine.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signalLine);
        }

        // Zero line
        var zeroLine = plot.Add.HorizontalLine(0);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.5);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dashed;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        if (limitsToUse.HasValue)
        {
            plot.Axes.SetLimits(limitsToUse.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToUse.Value;

            try
            {
                var setLimitsMethod = pane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && pane != null)
                {
                    setLimitsMethod.Invoke(pane, new object[] { limitsToUse.Value });
                }
            }
            catch (Exception)
            {
            }
        }
        else
        {
            // With no user, live or cached limits, the view is fitted to everything just drawn,
            // including the zero line, and the result is cached for later renders.
            plot.Axes.AutoScale();
            _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Disabled so later frames keep the limits set above instead of rescaling to the data.
        plot.Axes.ContinuouslyAutoscale = false;
    }
}
