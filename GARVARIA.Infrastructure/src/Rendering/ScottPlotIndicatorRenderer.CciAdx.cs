using Avalonia.Media.Imaging;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.TickGenerators;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Application.Services;
using ScottPlot.Plottables;

namespace GARVARIA.Infrastructure.Rendering;

public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
    private void RenderCciOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Skip rendering for view-only updates (zoom/pan on main chart doesn't need oscillator update)
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }
        
        // Preserve previous axis limits before clearing (to prevent zoom/pan reset during polling)
        AxisLimits? previousLimits = null;
        // Limits are read from the plot only once this instance has drawn something, because a
        // fresh pane's limits are defaults, not a view the user chose. They must be captured here,
        // before plot.Clear() below.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // Try to get limits from plot first (most recent)
            previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }
        
        // Get OscillatorPane to check for user interaction
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;
        AxisLimits? limitsToUse = null;
        
        // Check for user-set limits via reflection
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is reached by method name at runtime, so renaming GetUserAxisLimits on
                // the pane type silently drops user limits. A missing method leaves userLimits
                // null.
                var getMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getMethod != null)
                {
                    // A return value that is not an AxisLimits also ends up as null here, so the
                    // render falls back to the previous or stored limits.
                    userLimits = getMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (System.Exception)
        {
        }
        
        // Priority: user limits > previous limits from plot > stored limits
        limitsToUse = userLimits ?? previousLimits;
        // The stored limits are the last resort. They cover a first draw after the tracking list
        // was emptied while the instance still has a remembered view.
        if (limitsToUse == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            limitsToUse = _oscillatorAxisLimits[instance.Id];
        }
        
        // Clearing removes every plottable in this pane, not only the ones tracked for this
        // instance. Everything the pane shows must therefore be re-added below.
        plot.Clear();
        
        // Clear tracking list
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }
        
        // Hide legend for oscillator panes (legend visible on main chart only)
        plot.Legend.IsVisible = false;
        
        // Missing keys and null values both end as the named default, so the color parsing below
        // always receives a non-null string.
        var lineColor = instance.StyleValues.GetValueOrDefault("CCILineColor", "Cyan")?.ToString() ?? "Cyan";
        var upperBandColor = instance.StyleValues.GetValueOrDefault("UpperBandColor", "Red")?.ToString() ?? "Red";
        var lowerBandColor = instance.StyleValues.GetValueOrDefault("LowerBandColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        // The style value must be convertible to an int. Convert.ToInt32 throws on text it cannot
        // parse, and that exception is not caught in this method.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));
        
        var cciColor = ParseColor(lineColor);
        var upperColor = ParseColor(upperBandColor);
        var lowerColor = ParseColor(lowerBandColor);
        var linePattern = ParseLineStyle(lineStyle);
        
        // Render CCI line
        if (instance.Series.ContainsKey("CCI"))
        {
            var cciData = instance.Series["CCI"];
            var cciValues = new double[cciData.Count];
            for (int i = 0; i < cciData.Count; i++)
            {
                // A null point becomes NaN, so the line shows a gap at that index instead of
                // dropping to zero. Each point's x position is its index in the series, not its
                // DateTime.
                cciValues[i] = cciData[i].Item2 ?? double.NaN;
            }
            
            var cciSignal = plot.Add.Signal(cciValues);
            cciSignal.Color = cciColor;
            cciSignal.LineWidth = lineWidth;
            cciSignal.LinePattern = linePattern;
            cciSignal.LegendText = instance.DisplayName;
            // The line goes on the right axis. The guide lines below use the same axis, so they
            // share one vertical scale with the CCI values.
            cciSignal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(cciSignal);
        }
        
        // Add +100 horizontal line (overbought) - positioned on right Y-axis
        var upperLine = plot.Add.HorizontalLine(100);
        upperLine.LineColor = upperColor.WithAlpha(0.5);
        upperLine.LineWidth = 1;
        upperLine.LinePattern = LinePattern.Dashed;
        upperLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(upperLine);
        
        // Add 0 horizontal line (zero line) - positioned on right Y-axis
        var zeroLine = plot.Add.HorizontalLine(0);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dotted;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);
        
        // Add -100 horizontal line (oversold) - positioned on right Y-axis
        var lowerLine = plot.Add.HorizontalLine(-100);
        lowerLine.LineColor = lowerColor.WithAlpha(0.5);
        lowerLine.LineWidth = 1;
        lowerLine.LinePattern = LinePattern.Dashed;
        lowerLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(lowerLine);

        // Apply limits: user limits take precedence, otherwise preserve previous limits
        if (limitsToUse.HasValue)
        {
            // Only the bottom and right axes take these limits. Writing them back to
            // _oscillatorAxisLimits keeps the stored fallback current for the next render.
            plot.Axes.SetLimits(limitsToUse.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToUse.Value;
            try
            {
                // The limits are pushed back to the pane through the same name-based lookup. A
                // pane without SetAxisLimits, or one that throws, is ignored so the chart still
                // renders.
                var setMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setMethod != null && oscillatorPane != null)
                {
                    setMethod.Invoke(oscillatorPane, new object[] { limitsToUse.Value });
                }
            }
            catch (System.Exception)
            {
            }
        }
        else if (instance.Series.ContainsKey("CCI"))
        {
            // No previous limits - set data-based Y limits
            var cciData = instance.Series["CCI"];
            // The vertical range comes from the CCI values alone, with the 0.2 argument passed
            // through. The fixed ±100 guide lines are not included, so a line can fall outside
            // this range.
            var (minY, maxY) = CalculateDataBasedYLimits(cciData, 0.2);

            // The current bottom-axis limits are passed back unchanged, so only the vertical range
            // moves.
            plot.Axes.SetLimits(
                plot.Axes.Bottom.Min,
                plot.Axes.Bottom.Max,
                minY,
                maxY,
                plot.Axes.Bottom, plot.Axes.Right);

            // These limits are read back after they are set, so the stored value is exactly what
            // the plot applied.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }
        else
        {
            // Fallback: autoscale if no data available
            plot.Axes.AutoScale();
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Disable auto-scaling to preserve manual limits (zoom/pan)
        // This prevents ScottPlot from re-fitting all data, which would reset user zoom/pan
        plot.Axes.ContinuouslyAutoscale = false;
    }

    /// <summary>
    /// Renders the ADX indicator in its own pane with three lines:
    /// - ADX (main trend strength line, 0-100)
    /// - +DI (positive directional indicator, 0-100)
    /// - -DI (negative directional indicator, 0-100)
    /// </summary>
    private void RenderAdxOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Skip rendering for view-only updates (zoom/pan on main chart doesn't need oscillator update)
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }
        
        // Preserve previous axis limits before clearing (to prevent zoom/pan reset during polling)
        AxisLimits? previousLimits = null;
        // As in the CCI renderer, limits are read only after this instance has drawn something,
        // and must be taken before the Clear below.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // Try to get limits from plot first (most recent)
            previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }
        
        // Get OscillatorPane to check for user interaction
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;
        AxisLimits? limitsToUse = null;
        
        // Check for user-set limits via reflection
        try
        {
            if (oscillatorPane != null)
            {
                // This relies on the pane exposing a method with this exact name. If the lookup or
                // the call fails, the user's limits are skipped and no error is raised.
                var getMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getMethod != null)
                {
                    userLimits = getMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (System.Exception)
        {
        }
        
        // Priority: user limits > previous limits from plot > stored limits
        limitsToUse = userLimits ?? previousLimits;
        // The stored limits apply only when the user has set none and the plot has none for this
        // instance.
        if (limitsToUse == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            limitsToUse = _oscillatorAxisLimits[instance.Id];
        }

        // Get all ADX series data
        var adxData = instance.Series.GetValueOrDefault("ADX", new List<(DateTime, double?)>());
        // A missing series becomes an empty list, so the +DI and -DI lines are simply left out
        // instead of causing an error.
        var pdiData = instance.Series.GetValueOrDefault("PDI", new List<(DateTime, double?)>());
        var ndiData = instance.Series.GetValueOrDefault("NDI", new List<(DateTime, double?)>());
        
        // Returning before Clear leaves the previous drawing and tracking list in place when no
        // ADX values arrive. The limits gathered above are then not applied.
        if (adxData.Count == 0)
        {
            return;
        }
        
        plot.Clear();
        
        // Clear tracking list
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }
        
        // Hide legend for oscillator panes (legend visible on main chart only)
        plot.Legend.IsVisible = false;
        
        // Get style values
        var adxColor = instance.StyleValues.GetValueOrDefault("ADXLineColor", "LightSeaGreen")?.ToString() ?? "LightSeaGreen";
        var pdiColor = instance.StyleValues.GetValueOrDefault("PDILineColor", "YellowGreen")?.ToString() ?? "YellowGreen";
        var ndiColor = instance.StyleValues.GetValueOrDefault("NDILineColor", "Wheat")?.ToString() ?? "Wheat";
        // The default width here is 1, not the 2 used for CCI. A value Convert.ToInt32 cannot
        // handle throws.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 1));
        
        var adxParsedColor = ParseColor(adxColor);
        var pdiParsedColor = ParseColor(pdiColor);
        var ndiParsedColor = ParseColor(ndiColor);
        
        // Render ADX line if available (main trend strength line, 0-100)
        if (adxData.Count > 0)
        {
            // Nulls become NaN gaps. The three series are drawn by index, so they line up only if
            // they have the same starting bar.
            var values = adxData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = adxParsedColor;
            signal.LineWidth = lineWidth;
            signal.LegendText = "ADX";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Render +DI line if available (positive directional indicator, 0-100)
        if (pdiData.Count > 0)
        {
            var values = pdiData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = pdiParsedColor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = LinePattern.Dotted;
            signal.LegendText = "+DI";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Render -DI line if available (negative directional indicator, 0-100)
        if (ndiData.Count > 0)
        {
            var values = ndiData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = ndiParsedColor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = LinePattern.Dotted;
            signal.LegendText = "-DI";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Apply limits: user limits take precedence, otherwise preserve previous limits
        if (limitsToUse.HasValue)
        {
            // User limits, or the last view, are restored exactly as they were. The data-range
            // logic below is used only when neither exists.
            plot.Axes.SetLimits(limitsToUse.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToUse.Value;
            try
            {
                var setMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setMethod != null && oscillatorPane != null)
                {
                    setMethod.Invoke(oscillatorPane, new object[] { limitsToUse.Value });
                }
            }
            catch (System.Exception)
            {
            }
        }
        else
        {
            // No previous limits - set data-based Y limits
            // Collect min/max from all ADX series
            var allSeries = new[] { adxData, pdiData, ndiData };
            // These are sentinel values. If they survive the loop, every point was null or NaN.
            var minY = double.MaxValue;
            var maxY = double.MinValue;
            
            foreach (var series in allSeries)
            {
                foreach (var dataPoint in series)
                {
                    // Null and NaN points are skipped so they cannot widen the range or turn it
                    // into NaN.
                    if (dataPoint.Item2.HasValue && !double.IsNaN(dataPoint.Item2.Value))
                    {
                        minY = Math.Min(minY, dataPoint.Item2.Value);
                        maxY = Math.Max(maxY, dataPoint.Item2.Value);
                    }
                }
            }
            
            // If we found valid data, set Y-axis limits with padding
            if (minY != double.MaxValue && maxY != double.MinValue)
            {
                var range = maxY - minY;
                // The padding is 10% of the range on each side. Example: values from 10 to 60 give
                // a range of 50, padding of 5, and limits of 5 to 65.
                var padding = range * 0.1; // 10% padding
                
                // Ensure minimum range of 20 for ADX (0-100 scale)
                if (range < 20)
                {
                    // A narrow range is widened to a total span of 20. Example: values from 30 to
                    // 38 give a range of 8, padding of 6, and limits of 24 to 44.
                    padding = (20 - range) / 2;
                }
                
                // The lower limit is clamped at 0, which can leave a span below 20. Example:
                // values from 3 to 11 give padding of 6, and limits of 0 to 17 instead of -3 to
                // 17.
                plot.Axes.SetLimits(
                    plot.Axes.Bottom.Min,
                    plot.Axes.Bottom.Max,
                    Math.Max(0, minY - padding), // Don't go below 0
                    maxY + padding,
                    plot.Axes.Bottom, plot.Axes.Right);

                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
            }
            else
            {
                // Fallback: set reasonable default for ADX (0-100)
                plot.Axes.SetLimits(
                    plot.Axes.Bottom.Min,
                    plot.Axes.Bottom.Max,
                    0,
                    100,
                    plot.Axes.Bottom, plot.Axes.Right);

                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
            }
        }

        // Disable auto-scaling to preserve manual limits (zoom/pan)
        // This prevents ScottPlot from re-fitting all data, which would reset user zoom/pan
        plot.Axes.ContinuouslyAutoscale = false;
    }

    /// <summary>
    /// Renders the ADXW (ADX - Wilder) indicator in its own pane with three lines:
    /// - ADXW (main trend strength line, 0-100)
    /// - +DI (positive directional indicator, 0-100)
    /// - -DI (negative directional indicator, 0-100)
    /// </summary>
    private void RenderAdxwOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Skip rendering for view-only updates (zoom/pan on main chart doesn't need oscillator update)
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }
        
        // Preserve previous axis limits before clearing (to prevent zoom/pan reset during polling)
        AxisLimits? previousLimits = null;
        // This is the same capture as in the ADX renderer. The plot's limits count only after a
        // prior draw, and they must be read before the Clear.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // Try to get limits from plot first (most recent)
            previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }
        
        // Get OscillatorPane to check for user interaction
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;
        AxisLimits? limitsToUse = null;
        
        // Check for user-set limits via reflection
        try
        {
            if (oscillatorPane != null)
            {
                // This is a name-based lookup on the pane. A missing method or a failure during
                // the call leaves userLimits null.
                var getMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getMethod != null)
                {
                    userLimits = getMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (System.Exception)
        {
        }
        
        // Priority: user limits > previous limits from plot > stored limits
        limitsToUse = userLimits ?? previousLimits;
        // The stored limits are used only if the user has set none and the plot has none.
        if (limitsToUse == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            limitsToUse = _oscillatorAxisLimits[instance.Id];
        }

        // Get all ADXW series data
        var adxwData = instance.Series.GetValueOrDefault("ADXW", new List<(DateTime, double?)>());
        var pdiData = instance.Series.GetValueOrDefault("PDI", new List<(DateTime, double?)>());
        var ndiData = instance.Series.GetValueOrDefault("NDI", new List<(DateTime, double?)>());
        
        // An empty ADXW series returns before Clear, so the last drawing stays on screen.
        if (adxwData.Count == 0)
        {
            return;
        }
        
        plot.Clear();
        
        // Clear tracking list
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }
        
        // Hide legend for oscillator panes (legend visible on main chart only)
        plot.Legend.IsVisible = false;
        
        // Get style values
        var adxwColor = instance.StyleValues.GetValueOrDefault("ADXWLineColor", "LightSeaGreen")?.ToString() ?? "LightSeaGreen";
        var pdiColor = instance.StyleValues.GetValueOrDefault("PDILineColor", "YellowGreen")?.ToString() ?? "YellowGreen";
        var ndiColor = instance.StyleValues.GetValueOrDefault("NDILineColor", "Wheat")?.ToString() ?? "Wheat";
        // The default width is 1. A style value that cannot convert to an int throws here.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 1));
        
        var adxwParsedColor = ParseColor(adxwColor);
        var pdiParsedColor = ParseColor(pdiColor);
        var ndiParsedColor = ParseColor(ndiColor);
        
        // Render ADXW line if available (main trend strength line, 0-100)
        if (adxwData.Count > 0)
        {
            // Null points become NaN gaps. The x positions are indices, so all three series must
            // start at the same bar to line up.
            var values = adxwData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = adxwParsedColor;
            signal.LineWidth = lineWidth;
            signal.LegendText = "ADX Wilder";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Render +DI line if available (positive directional indicator, 0-100)
        if (pdiData.Count > 0)
        {
            var values = pdiData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = pdiParsedColor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = LinePattern.Dotted;
            signal.LegendText = "+DI";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Render -DI line if available (negative directional indicator, 0-100)
        if (ndiData.Count > 0)
        {
            var values = ndiData.Select(d => d.Item2 ?? double.NaN).ToArray();
            var signal = plot.Add.Signal(values);
            signal.Color = ndiParsedColor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = LinePattern.Dotted;
            signal.LegendText = "-DI";
            signal.Axes.YAxis = plot.Axes.Right; // Set to secondary Y-axis
            signal.Axes.XAxis = plot.Axes.Bottom; // Use same X-axis as candlesticks
            _renderedPlottables[instance.Id].Add(signal);
        }
        
        // Apply limits: user limits take precedence, otherwise preserve previous limits
        if (limitsToUse.HasValue)
        {
            // User limits or the previous view take priority, and they are written both to the
            // stored limits and back to the pane.
            plot.Axes.SetLimits(limitsToUse.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToUse.Value;
            try
            {
                var setMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setMethod != null && oscillatorPane != null)
                {
                    setMethod.Invoke(oscillatorPane, new object[] { limitsToUse.Value });
                }
            }
            catch (System.Exception)
            {
            }
        }
        else
        {
            // No previous limits - set data-based Y limits
            // Collect min/max from all ADXW series
            var allSeries = new[] { adxwData, pdiData, ndiData };
            // These are sentinels. If they are unchanged after the loop, every point was null or
            // NaN.
            var minY = double.MaxValue;
            var maxY = double.MinValue;
            
            foreach (var series in allSeries)
            {
                foreach (var dataPoint in series)
                {
                    if (dataPoint.Item2.HasValue && !double.IsNaN(dataPoint.Item2.Value))
                    {
                        minY = Math.Min(minY, dataPoint.Item2.Value);
                        maxY = Math.Max(maxY, dataPoint.Item2.Value);
                    }
                }
            }
            
            // If we found valid data, set Y-axis limits with padding
            if (minY != double.MaxValue && maxY != double.MinValue)
            {
                var range = maxY - minY;
                // The padding is 10% of the range on each side. Example: values from 20 to 70 give
                // limits of 15 to 75.
                var padding = range * 0.1; // 10% padding
                
                // Ensure minimum range of 20 for ADXW (0-100 scale)
                if (range < 20)
                {
                    // A narrow range is widened to a span of 20. Example: values from 40 to 45
                    // give padding of 7.5 and limits of 32.5 to 52.5.
                    padding = (20 - range) / 2;
                }
                
                // The lower limit is clamped at 0. Example: values from 2 to 8 give limits of 0 to
                // 15 rather than -5 to 15.
                plot.Axes.SetLimits(
                    plot.Axes.Bottom.Min,
                    plot.Axes.Bottom.Max,
                    Math.Max(0, minY - padding), // Don't go below 0
                    maxY + padding,
                    plot.Axes.Bottom, plot.Axes.Right);

                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
            }
            else
            {
                // Fallback: set reasonable default for ADXW (0-100)
                plot.Axes.SetLimits(
                    plot.Axes.Bottom.Min,
                    plot.Axes.Bottom.Max,
                    0,
                    100,
                    plot.Axes.Bottom, plot.Axes.Right);

                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
            }
        }

        // Disable auto-scaling to preserve manual limits (zoom/pan)
        // This prevents ScottPlot from re-fitting all data, which would reset user zoom/pan
        plot.Axes.ContinuouslyAutoscale = false;
    }
}
