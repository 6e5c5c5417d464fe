using GARVARIA.Domain.Models.Indicators;
using ScottPlot;
using System.Collections.Concurrent;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// Indicator renderer using ScottPlot for high-performance charting
/// </summary>
public partial class ScottPlotIndicatorRenderer : GARVARIA.Domain.Models.Indicators.IIndicatorRenderer
{
    private void RenderRsiOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render oscillators when only the view has changed (pan/zoom)
        if (reason == RenderReason.ViewUpdate)
        {
            // A pan or zoom leaves the drawn items and the saved limits untouched, because the
            // method returns before reading or clearing anything.
            return;
        }

        // First, try to get the current axis limits of this plot
        AxisLimits? currentLimits = null;
        // Current plot limits are read only if this indicator already has tracked plottables. On
        // the first render the plot's limits come from no earlier drawing of this indicator, so
        // they are not treated as a user's view.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // Get current limits to preserve user's X-range selection
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user limits from the actual oscillator pane
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;

        try
        {
            if (oscillatorPane != null)
            {
                // The pane's method is found by name through reflection. If the method is renamed
                // or missing, no error is raised, and the limits fall back to the plot's own or
                // the saved ones.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    // The "as AxisLimits?" cast gives null when the returned value is not an
                    // AxisLimits, which counts as "no user limits".
                    userLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (Exception)
        {
            // Failed to get user limits, ignore
        }

        // Prioritize user's selected range from the pane, then current plot limits, then saved limits
        var preservedLimits = userLimits ?? currentLimits;
        // Order of precedence: the pane's user limits, then the plot's current limits, then the
        // limits saved at the last render. Saved limits are used only when both others are null.
        if (preservedLimits == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            preservedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot and the tracked plottables for this indicator
        lock (plot.Sync)
        {
            // Clear removes every plottable on this plot, not only this indicator's. Each
            // oscillator pane is therefore expected to hold a single indicator.
            plot.Clear();
        }
        if (_renderedPlottables.TryGetValue(instance.Id, out var oldPlottables))
        {
            // The existing list is emptied in place so that the dictionary entry keeps the same
            // list instance.
            oldPlottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide the legend for cleaner oscillator display
        plot.Legend.IsVisible = false;

        // Get style values with defaults
        var rsiLineColor = instance.StyleValues.GetValueOrDefault("RSILineColor", "Purple")?.ToString() ?? "Purple";
        var upperBandColor = instance.StyleValues.GetValueOrDefault("UpperBandColor", "Red")?.ToString() ?? "Red";
        var lowerBandColor = instance.StyleValues.GetValueOrDefault("LowerBandColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        // Convert colors
        var green = ParseColor(rsiLineColor);
        var red = ParseColor(upperBandColor);
        var yellow = ParseColor(lowerBandColor);
        var linePatternStyle = ParseLineStyle(lineStyle);

        // Extract RSI data
        if (instance.Series.ContainsKey("RSI"))
        {
            var rsiData = instance.Series["RSI"];
            var rsiArray = new double[rsiData.Count];
            for (int i = 0; i < rsiData.Count; i++)
            {
                // Null points become NaN so the array keeps one slot per series entry, and index i
                // still matches entry i.
                rsiArray[i] = rsiData[i].Item2 ?? double.NaN;
            }

            // Plot RSI line with value-based positioning (not time-based on X-axis)
            var rsiPlot = plot.Add.Signal(rsiArray, 1.0, null);
            rsiPlot.Color = green;
            rsiPlot.LineWidth = lineWidth;
            rsiPlot.LinePattern = linePatternStyle;
            rsiPlot.LegendText = instance.DisplayName;
            rsiPlot.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(rsiPlot);
        }

        // Add overbought/oversold zones (contained within oscillator pane only)
        var upperZone = plot.Add.HorizontalLine(70, 2, null, LinePattern.Dashed);
        upperZone.LineColor = red.WithAlpha(0.5); // Overbought zone indicator
        upperZone.LineWidth = 1;
        upperZone.LinePattern = LinePattern.Dashed;
        upperZone.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(upperZone);

        var midline = plot.Add.HorizontalLine(50, 2, null, LinePattern.Dotted);
        midline.LineColor = Colors.Gray.WithAlpha(0.3);
        midline.LineWidth = 1;
        midline.LinePattern = LinePattern.Dotted;
        midline.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(midline);

        var lowerZone = plot.Add.HorizontalLine(30, 2, null, LinePattern.Dashed);
        lowerZone.LineColor = yellow.WithAlpha(0.5); // Oversold zone indicator
        lowerZone.LineWidth = 1;
        lowerZone.LinePattern = LinePattern.Dashed;
        lowerZone.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(lowerZone);

        // Apply preserved limits AFTER oscillator renders to lock X-axis
        // This prevents the oscillator from setting its own X-axis limits
        // MUST happen after plotting to override any limits set during plot.Add()
        if (preservedLimits.HasValue)
        {
            // The preserved limits carry Y as well as X, so a vertical zoom made by the user
            // survives the redraw.
            plot.Axes.SetLimits(preservedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            // Saved as the last fallback for the next render when neither the pane nor the plot
            // provides limits.
            _oscillatorAxisLimits[instance.Id] = preservedLimits.Value;
            
            // Restore user limits to the actual oscillator pane
            try
            {
                // The pane is updated as well as the plot, so that its own stored view matches
                // what was just drawn.
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { preservedLimits.Value });
                }
            }
            catch (Exception)
            {
                // Failed to restore limits to pane, ignore
            }
        }
        else
        {
            // First render: Set sensible default limits: 0 to 100 for RSI (standard range)
            plot.Axes.SetLimits(plot.Axes.Bottom.Min, plot.Axes.Bottom.Max, 0, 100, plot.Axes.Bottom, plot.Axes.Right);
            // On the first render X keeps whatever range the plot already has, and only Y is
            // forced to 0 to 100. The resulting limits are saved for the next render.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        plot.Axes.ContinuouslyAutoscale = false;
    }

    private void RenderWprOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render oscillators when only the view has changed (pan/zoom)
        if (reason == RenderReason.ViewUpdate)
        {
            // A pan or zoom returns before any state is read or cleared, as in the RSI renderer.
            return;
        }

        // First, try to get the current axis limits of this plot
        AxisLimits? currentLimits = null;
        // Plot limits are trusted only after an earlier render of this indicator, as in the RSI
        // renderer.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // Get current limits to preserve user's X-range selection
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user limits from the actual oscillator pane
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;

        try
        {
            if (oscillatorPane != null)
            {
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    // A return value that is not an AxisLimits becomes null and falls through to
                    // the next source.
                    userLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (Exception)
        {
            // Failed to get user limits, ignore
        }

        // Prioritize user's selected range from the pane, then current plot limits, then saved limits
        var preservedLimits = userLimits ?? currentLimits;
        if (preservedLimits == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            preservedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot and the tracked plottables for this indicator
        plot.Clear();
        if (_renderedPlottables.TryGetValue(instance.Id, out var oldPlottables))
        {
            oldPlottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide the legend for cleaner oscillator display
        plot.Legend.IsVisible = false;

        // Get style values with defaults
        var wprLineColor = instance.StyleValues.GetValueOrDefault("WPRLineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
        var upperLevelColor = instance.StyleValues.GetValueOrDefault("OverboughtLevelColor", "Red")?.ToString() ?? "Red";
        var lowerLevelColor = instance.StyleValues.GetValueOrDefault("OversoldLevelColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        // Convert colors
        var wprColor = ParseColor(wprLineColor);
        var upperColor = ParseColor(upperLevelColor);
        var lowerColor = ParseColor(lowerLevelColor);
        var linePatternStyle = ParseLineStyle(lineStyle);

        // Extract WPR data
        if (instance.Series.ContainsKey("WPR"))
        {
            var wprData = instance.Series["WPR"];
            var wprArray = new double[wprData.Count];
            for (int i = 0; i < wprData.Count; i++)
            {
                // Nulls become NaN so that sample indices stay aligned with the series.
                wprArray[i] = wprData[i].Item2 ?? double.NaN;
            }

            // Plot WPR line with value-based positioning (not time-based on X-axis)
            var wprPlot = plot.Add.Signal(wprArray, 1.0, null);
            wprPlot.Color = wprColor;
            wprPlot.LineWidth = lineWidth;
            wprPlot.LinePattern = linePatternStyle;
            wprPlot.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(wprPlot);
        }

        // Add overbought/oversold zones (contained within oscillator pane only)
        // WPR range is 0 to -100 (or -100 to 0)
        var upperZone = plot.Add.HorizontalLine(-20, 2, null, LinePattern.Dashed);
        upperZone.LineColor = upperColor.WithAlpha(0.5); // Overbought zone indicator
        upperZone.LineWidth = 1;
        upperZone.LinePattern = LinePattern.Dashed;
        upperZone.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(upperZone);

        var midline = plot.Add.HorizontalLine(-50, 2, null, LinePattern.Dotted);
        midline.LineColor = Colors.Gray.WithAlpha(0.3);
        midline.LineWidth = 1;
        midline.LinePattern = LinePattern.Dotted;
        midline.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(midline);

        var lowerZone = plot.Add.HorizontalLine(-80, 2, null, LinePattern.Dashed);
        lowerZone.LineColor = lowerColor.WithAlpha(0.5); // Oversold zone indicator
        lowerZone.LineWidth = 1;
        lowerZone.LinePattern = LinePattern.Dashed;
        lowerZone.Axes.YAxis = plot.Axes.Right; // Attach to oscillator's right axis
        _renderedPlottables[instance.Id].Add(lowerZone);

        // Apply preserved limits AFTER oscillator renders to lock X-axis
        // This prevents the oscillator from setting its own X-axis limits
        // MUST happen after plotting to override any limits set during plot.Add()
        if (preservedLimits.HasValue)
        {
            plot.Axes.SetLimits(preservedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = preservedLimits.Value;
            
            // Restore user limits to the actual oscillator pane
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { preservedLimits.Value });
                }
            }
            catch (Exception)
            {
                // Failed to restore limits to pane, ignore
            }
        }
        else
        {
            // First render: Set sensible default limits: -100 to 0 to show full WPR range
            plot.Axes.SetLimits(plot.Axes.Bottom.Min, plot.Axes.Bottom.Max, -100, 0, plot.Axes.Bottom, plot.Axes.Right);
            // First render: X is kept from the plot and Y is forced to -100 to 0.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        plot.Axes.ContinuouslyAutoscale = false;
    }

    private void RenderTrixOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render oscillators when only the view has changed (pan/zoom)
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        // First, try to get the current axis limits of this plot
        AxisLimits? currentLimits = null;
        // Plot limits are trusted only after an earlier render of this indicator.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user limits from the actual oscillator pane
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userLimits = null;

        try
        {
            if (oscillatorPane != null)
            {
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    userLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch (Exception)
        {
            // Failed to get user limits, ignore
        }

        // Prioritize user's selected range from the pane, then current plot limits, then saved limits
        var preservedLimits = userLimits ?? currentLimits;
        if (preservedLimits == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            preservedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot and the tracked plottables for this indicator
        plot.Clear();
        if (_renderedPlottables.TryGetValue(instance.Id, out var oldPlottables))
        {
            oldPlottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide the legend for cleaner oscillator display
        plot.Legend.IsVisible = false;

        // Get style values with defaults - TRIX doesn't have fixed OB/OS levels
        var trixLineColor = instance.StyleValues.GetValueOrDefault("LineColor", "Red")?.ToString() ?? "Red";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 1));

        // Convert colors
        var trixColor = ParseColor(trixLineColor);
        var linePatternStyle = ParseLineStyle(lineStyle);

        // Extract TRIX data
        if (instance.Series.ContainsKey("TRIX"))
        {
            var trixData = instance.Series["TRIX"];
            var trixArray = new double[trixData.Count];
            for (int i = 0; i < trixData.Count; i++)
            {
                // Nulls become NaN so that sample indices stay aligned with the series.
                trixArray[i] = trixData[i].Item2 ?? double.NaN;
            }

            // Plot TRIX line with value-based positioning (not time-based on X-axis)
            var trixPlot = plot.Add.Signal(trixArray, 1.0, null);
            trixPlot.Color = trixColor;
            trixPlot.LineWidth = lineWidth;
            trixPlot.LinePattern = linePatternStyle;
            trixPlot.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(trixPlot);
        }

        // Add zero line (neutral level for TRIX momentum)
        var zeroLine = plot.Add.HorizontalLine(0, 2, null, LinePattern.Dashed);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.5);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dashed;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Configure right axis with decimal formatting for PRICE-like values
        var numericTicks = new ScottPlot.TickGenerators.NumericAutomatic();
        // Tick labels show six decimals, so differences in the fifth or sixth decimal stay
        // visible.
        numericTicks.LabelFormatter = value => value.ToString("F6"); // 6 decimal places for TRIX (PRICE values)
        plot.Axes.Right.TickGenerator = numericTicks;

        // Apply preserved limits AFTER oscillator renders to lock X-axis
        // Calculate TRIX bounds based on actual data
        if (instance.Series.ContainsKey("TRIX"))
        {
            var trixData = instance.Series["TRIX"];
            // These sentinels stay unchanged only when no point has a non-NaN value. The check
            // below relies on that.
            double minTrix = double.MaxValue;
            double maxTrix = double.MinValue;

            foreach (var val in trixData)
            {
                // Null and NaN points are left out of the bounds, so gaps do not stretch the Y
                // range.
                if (val.Item2.HasValue && !double.IsNaN(val.Item2.Value))
                {
                    minTrix = Math.Min(minTrix, val.Item2.Value);
                    maxTrix = Math.Max(maxTrix, val.Item2.Value);
                }
            }

            if (minTrix != double.MaxValue && maxTrix != double.MinValue)
            {
                // Add more padding for better visibility
                var range = maxTrix - minTrix;
                // For example, min 1.1668 and max 1.1670 give a range of 0.0002 and padding of
                // 0.00006, so Y runs from 1.16674 to 1.16706.
                var padding = range * 0.3; // 30% padding above and below

                // Ensure minimum range for very small TRIX values
                // TRIX values are PRICE-like (e.g., 1.166818, 1.166819), small differences matter
                if (range < 0.0001)
                {
                    // If range is too tiny, use a fixed padding around the values
                    padding = 0.00005;
                }

                minTrix -= padding;
                maxTrix += padding;

                // Preserve X-axis range if available
                var xMin = preservedLimits?.Left ?? plot.Axes.Bottom.Min;
                var xMax = preservedLimits?.Right ?? plot.Axes.Bottom.Max;
                plot.Axes.SetLimits(xMin, xMax, minTrix, maxTrix, plot.Axes.Bottom, plot.Axes.Right);
                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
                
                // Restore user limits to the actual oscillator pane
                try
                {
                    var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                    if (setLimitsMethod != null && oscillatorPane != null)
                    {
                        // The pane receives the newly computed limits, not the preserved ones, so
                        // its Y range follows the data.
                        setLimitsMethod.Invoke(oscillatorPane, new object[] { limits });
                    }
                }
                catch (Exception)
                {
                    // Failed to restore limits to pane, ignore
                }
            }
            else
            {
                // Fallback: Use sensible default range around zero
                plot.Axes.SetLimits(plot.Axes.Bottom.Min, plot.Axes.Bottom.Max, -0.001, 0.001, plot.Axes.Bottom, plot.Axes.Right);
                var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
                _oscillatorAxisLimits[instance.Id] = limits;
            }
        }
        else if (preservedLimits.HasValue)
        {
            plot.Axes.SetLimits(preservedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = preservedLimits.Value;
        }
        else
        {
            // With no series and nothing preserved, the limits fit whatever is on the plot, which
            // here is only the zero line.
            plot.Axes.AutoScale();
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        plot.Axes.ContinuouslyAutoscale = false;
    }
}
