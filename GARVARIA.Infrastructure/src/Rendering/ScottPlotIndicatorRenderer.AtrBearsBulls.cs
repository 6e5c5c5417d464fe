using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.DataSources;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// Renders indicators using ScottPlot library for Avalonia-based charts
/// </summary>
public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
    /// <summary>
    /// Parse line style string to ScottPlot LinePattern (static version for external use)
    /// </summary>
    public static LinePattern ParseLineStyleStatic(string lineStyle)
    {
        // Matching ignores case, so "Dashed" and "DASHED" both map to Dashed. Any unrecognised
        // value, including an empty string, falls back to Solid rather than throwing. A null
        // argument throws here.
        return lineStyle.ToLower() switch
        {
            "solid" => LinePattern.Solid,
            "dotted" => LinePattern.Dotted,
            "dashed" => LinePattern.Dashed,
            _ => LinePattern.Solid
        };
    }

    private void RenderAtrOscillator(
        IndicatorInstance instance,
        IndicatorDefinition definition,
        Plot plot,
        RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render on ViewUpdate (axis limit changes from user panning)
        // Users may have manually set indicator axis limits, re-rendering would reset them
        if (reason == RenderReason.ViewUpdate)
        {
            // The early return leaves every existing plottable and the axis limits untouched, so
            // panning or zooming the pane never resets what the user chose.
            return;
        }

        // Check if we have existing plottables and capture current axis limits before re-render
        AxisLimits? currentLimits = null;
        // The plot's limits are read only when this indicator already has tracked plottables. On a
        // first render the plot still holds default limits, and reading them here would save those
        // defaults in place of an auto-scale.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below, because the zoom and pan the
            // user applied are only held on the current plot state at this point.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user-set axis limits from the OscillatorPane if available
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userSetLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is reached through reflection by method name, so its type does not need
                // to be known here. Renaming GetUserAxisLimits on the pane silently stops user
                // limits from being used, since a null MethodInfo is simply skipped.
                var getLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getLimitsMethod != null)
                {
                    // The "as AxisLimits?" cast gives null when the method returns null or some
                    // other type, so either case falls through to the next source of limits.
                    userSetLimits = getLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // If we can't get user limits, fall through to use cached or current limits
        }

        // Priority order is: limits the user set in the pane, then the limits live on the plot
        // from the previous render, then the cached copy in _oscillatorAxisLimits. If all three
        // are absent, the method treats this as a first render and the else branch below picks the
        // limits.
        AxisLimits? savedLimits = userSetLimits ?? currentLimits;
        if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            savedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot
        plot.Clear();

        // Clear tracked plottables for this indicator
        if (_renderedPlottables.TryGetValue(instance.Id, out var plotables))
        {
            // The existing list is emptied in place, which keeps the same list instance for this
            // id across renders.
            plotables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Disable legend
        plot.Legend.IsVisible = false;

        // Style settings (ATR default: blue)
        var atrColor = instance.StyleValues.GetValueOrDefault("ATRLineColor", "Blue")?.ToString() ?? "Blue";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        // Convert.ToInt32 throws if the stored LineWidth cannot be converted to an integer, and
        // that exception is not caught here. A stored value of 2.6 rounds to 3.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var atrScottPlotColor = ParseColor(atrColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Draw ATR line only
        if (instance.Series.ContainsKey("ATR"))
        {
            var series = instance.Series["ATR"];
            var values = new double[series.Count];
            for (int i = 0; i < series.Count; i++)
            {
                // A null value becomes NaN so the Signal plot leaves a gap at that point instead
                // of drawing a false zero. Signal assumes evenly spaced points, so index i is the
                // x position.
                values[i] = series[i].Value ?? double.NaN;
            }

            var signalPlot = plot.Add.Signal(values);
            signalPlot.Color = atrScottPlotColor;
            signalPlot.LineWidth = lineWidth;
            signalPlot.LinePattern = linePattern;
            // The legend text is set even though the legend is hidden above.
            signalPlot.LegendText = instance.DisplayName;

            // Use right axis (inside) to prevent overlapping left axis labels
            signalPlot.Axes.YAxis = plot.Axes.Right;

            // Every plottable added to the plot is also recorded here. A non-empty list is what
            // makes the next render capture the current limits.
            _renderedPlottables[instance.Id].Add(signalPlot);
        }

        // Set axis limits - restore saved limits to preserve zoom/pan
        if (savedLimits.HasValue)
        {
            // Limits are set only on the Bottom and Right axes, because all series in this pane
            // are drawn against the Right axis.
            plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            // The cache is refreshed so that a later render can still restore these limits when
            // neither the pane nor the plot can supply any.
            _oscillatorAxisLimits[instance.Id] = savedLimits.Value;

            // Update the OscillatorPane's internal tracking
            try
            {
                // This pushes the restored limits back into the pane so its own copy stays in step
                // with the plot. Like the read above, it is looked up by name.
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
                }
            }
            catch
            {
                // If we can't update pane tracking, that's okay - limits are still set on the plot
            }
        }
        else
        {
            // First render - auto-scale and save the limits
            plot.Axes.AutoScale();
            // Auto-scaling runs after the series has been added, so the saved range fits the data.
            // With no "ATR" series the plot is empty and the range is whatever AutoScale gives for
            // that.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Hide left axis for secondary indicator, use right axis instead (inside)
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// This follows the same flow as RenderAtrOscillator for limits and styling, and adds a dotted
    /// zero line.
    /// </summary>
    private void RenderBearsPowerOscillator(
        IndicatorInstance instance,
        IndicatorDefinition definition,
        Plot plot,
        RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render on ViewUpdate (axis limit changes from user panning)
        // Users may have manually set indicator axis limits, re-rendering would reset them
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        // Check if we have existing plottables and capture current axis limits before re-render
        AxisLimits? currentLimits = null;
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user-set axis limits from the OscillatorPane if available
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userSetLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                var getLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getLimitsMethod != null)
                {
                    userSetLimits = getLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // If we can't get user limits, fall through to use cached or current limits
        }

        // Priority is user-set pane limits, then the plot's previous limits, then the cache.
        AxisLimits? savedLimits = userSetLimits ?? currentLimits;
        if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            savedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot
        plot.Clear();

        // Clear tracked plottables for this indicator
        if (_renderedPlottables.TryGetValue(instance.Id, out var plotables))
        {
            plotables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Disable legend
        plot.Legend.IsVisible = false;

        // Style settings (BearsPower default: red)
        var bearsColor = instance.StyleValues.GetValueOrDefault("BearsLineColor", "Red")?.ToString() ?? "Red";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var bearsScottPlotColor = ParseColor(bearsColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Draw BearsPower line only
        if (instance.Series.ContainsKey("BearsPower"))
        {
            var series = instance.Series["BearsPower"];
            var values = new double[series.Count];
            for (int i = 0; i < series.Count; i++)
            {
                values[i] = series[i].Value ?? double.NaN;
            }

            var signalPlot = plot.Add.Signal(values);
            signalPlot.Color = bearsScottPlotColor;
            signalPlot.LineWidth = lineWidth;
            signalPlot.LinePattern = linePattern;
            signalPlot.LegendText = instance.DisplayName;

            // Use right axis (inside) to prevent overlapping left axis labels
            signalPlot.Axes.YAxis = plot.Axes.Right;

            _renderedPlottables[instance.Id].Add(signalPlot);
        }

        // Add zero reference line
        var zeroLine = plot.Add.HorizontalLine(0);
        // An alpha of 0.3 keeps the guide line faint behind the data.
        zeroLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dotted;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Set axis limits - restore saved limits to preserve zoom/pan
        if (savedLimits.HasValue)
        {
            plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = savedLimits.Value;

            // Update the OscillatorPane's internal tracking
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
                }
            }
            catch
            {
                // If we can't update pane tracking, that's okay - limits are still set on the plot
            }
        }
        else
        {
            // First render - auto-scale and save the limits
            plot.Axes.AutoScale();
            // AutoScale here also takes the zero line into account, so the range may be widened to
            // include 0.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Hide left axis for secondary indicator
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// This follows the same flow as RenderBearsPowerOscillator, using the "BullsPower" series with
    /// a default colour of green.
    /// </summary>
    private void RenderBullsPowerOscillator(
        IndicatorInstance instance,
        IndicatorDefinition definition,
        Plot plot,
        RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render on ViewUpdate (axis limit changes from user panning)
        // Users may have manually set indicator axis limits, re-rendering would reset them
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        // Check if we have existing plottables and capture current axis limits before re-render
        AxisLimits? currentLimits = null;
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user-set axis limits from the OscillatorPane if available
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userSetLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                var getLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getLimitsMethod != null)
                {
                    userSetLimits = getLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // If we can't get user limits, fall through to use cached or current limits
        }

        // Priority is user-set pane limits, then the plot's previous limits, then the cache.
        AxisLimits? savedLimits = userSetLimits ?? currentLimits;
        if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            savedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot
        plot.Clear();

        // Clear tracked plottables for this indicator
        if (_renderedPlottables.TryGetValue(instance.Id, out var plotables))
        {
            plotables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Disable legend
        plot.Legend.IsVisible = false;

        // Style settings (BullsPower default: green)
        var bullsColor = instance.StyleValues.GetValueOrDefault("BullsLineColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var bullsScottPlotColor = ParseColor(bullsColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Draw BullsPower line only
        if (instance.Series.ContainsKey("BullsPower"))
        {
            var series = instance.Series["BullsPower"];
            var values = new double[series.Count];
            for (int i = 0; i < series.Count; i++)
            {
                values[i] = series[i].Value ?? double.NaN;
            }

            var signalPlot = plot.Add.Signal(values);
            signalPlot.Color = bullsScottPlotColor;
            signalPlot.LineWidth = lineWidth;
            signalPlot.LinePattern = linePattern;
            signalPlot.LegendText = instance.DisplayName;

            // Use right axis (inside) to prevent overlapping left axis labels
            signalPlot.Axes.YAxis = plot.Axes.Right;

            _renderedPlottables[instance.Id].Add(signalPlot);
        }

        // Add zero reference line
        var zeroLine = plot.Add.HorizontalLine(0);
        zeroLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dotted;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Set axis limits - restore saved limits to preserve zoom/pan
        if (savedLimits.HasValue)
        {
            plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = savedLimits.Value;

            // Update the OscillatorPane's internal tracking
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
                }
            }
            catch
            {
                // If we can't update pane tracking, that's okay - limits are still set on the plot
            }
        }
        else
        {
            // First render - auto-scale and save the limits
            plot.Axes.AutoScale();
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Hide left axis for secondary indicator
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// This follows the same flow as RenderBearsPowerOscillator, using the "CHO" series and the
    /// CHOLineColor style key.
    /// </summary>
    private void RenderChaikinOscillator(
        IndicatorInstance instance,
        IndicatorDefinition definition,
        Plot plot,
        RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render on ViewUpdate (axis limit changes from user panning)
        // Users may have manually set indicator axis limits, re-rendering would reset them
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        // Check if we have existing plottables and capture current axis limits before re-render
        AxisLimits? currentLimits = null;
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user-set axis limits from the OscillatorPane if available
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userSetLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                var getLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getLimitsMethod != null)
                {
                    userSetLimits = getLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // If we can't get user limits, fall through to use cached or current limits
        }

        // Priority is user-set pane limits, then the plot's previous limits, then the cache.
        AxisLimits? savedLimits = userSetLimits ?? currentLimits;
        if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            savedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot
        plot.Clear();

        // Clear tracked plottables for this indicator
        if (_renderedPlottables.TryGetValue(instance.Id, out var plotables))
        {
            plotables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Disable legend
        plot.Legend.IsVisible = false;

        // Style settings (CHO default: green)
        var choColor = instance.StyleValues.GetValueOrDefault("CHOLineColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var choScottPlotColor = ParseColor(choColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Draw CHO line only
        if (instance.Series.ContainsKey("CHO"))
        {
            var series = instance.Series["CHO"];
            var values = new double[series.Count];
            for (int i = 0; i < series.Count; i++)
            {
                values[i] = series[i].Value ?? double.NaN;
            }

            var signalPlot = plot.Add.Signal(values);
            signalPlot.Color = choScottPlotColor;
            signalPlot.LineWidth = lineWidth;
            signalPlot.LinePattern = linePattern;
            signalPlot.LegendText = instance.DisplayName;

            // Use right axis (inside) to prevent overlapping left axis labels
            signalPlot.Axes.YAxis = plot.Axes.Right;

            _renderedPlottables[instance.Id].Add(signalPlot);
        }

        // Add zero reference line
        var zeroLine = plot.Add.HorizontalLine(0);
        zeroLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1;
        zeroLine.LinePattern = LinePattern.Dotted;
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Set axis limits - restore saved limits to preserve zoom/pan
        if (savedLimits.HasValue)
        {
            plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = savedLimits.Value;

            // Update the OscillatorPane's internal tracking
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
                }
            }
            catch
            {
                // If we can't update pane tracking, that's okay - limits are still set on the plot
            }
        }
        else
        {
            // First render - auto-scale and save the limits
            plot.Axes.AutoScale();
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Hide left axis for secondary indicator
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// This follows the same flow as the other oscillators but draws 0.7 and 0.3 guide lines. On a
    /// first render it fixes Y to the range 0 to 1 instead of auto-scaling.
    /// </summary>
    private void RenderDeMarkerOscillator(
        IndicatorInstance instance,
        IndicatorDefinition definition,
        Plot plot,
        RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't re-render on ViewUpdate (axis limit changes from user panning)
        // Users may have manually set indicator axis limits, re-rendering would reset them
        if (reason == RenderReason.ViewUpdate)
        {
            return;
        }

        // Check if we have existing plottables and capture current axis limits before re-render
        AxisLimits? currentLimits = null;
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Try to get user-set axis limits from the OscillatorPane if available
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? userSetLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                var getLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getLimitsMethod != null)
                {
                    userSetLimits = getLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // If we can't get user limits, fall through to use cached or current limits
        }

        // Priority is user-set pane limits, then the plot's previous limits, then the cache.
        AxisLimits? savedLimits = userSetLimits ?? currentLimits;
        if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            savedLimits = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot
        plot.Clear();

        // Clear tracked plottables for this indicator
        if (_renderedPlottables.TryGetValue(instance.Id, out var plotables))
        {
            plotables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Disable legend
        plot.Legend.IsVisible = false;

        // Style settings (DeMarker default: blue/red/green bands)
        var markerColor = instance.StyleValues.GetValueOrDefault("DeMarkerLineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
        // The band colours come from their own style keys, so they can differ from the main line
        // colour.
        var upperBandColor = instance.StyleValues.GetValueOrDefault("UpperBandColor", "Red")?.ToString() ?? "Red";
        var lowerBandColor = instance.StyleValues.GetValueOrDefault("LowerBandColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var markerScottPlotColor = ParseColor(markerColor);
        var upperBandScottPlotColor = ParseColor(upperBandColor);
        var lowerBandScottPlotColor = ParseColor(lowerBandColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Draw DeMarker line only
        if (instance.Series.ContainsKey("DeMarker"))
        {
            var series = instance.Series["DeMarker"];
            var values = new double[series.Count];
            for (int i = 0; i < series.Count; i++)
            {
                values[i] = series[i].Value ?? double.NaN;
            }

            var signalPlot = plot.Add.Signal(values);
            signalPlot.Color = markerScottPlotColor;
            signalPlot.LineWidth = lineWidth;
            signalPlot.LinePattern = linePattern;
            signalPlot.LegendText = instance.DisplayName;

            // Use right axis (inside) to prevent overlapping left axis labels
            signalPlot.Axes.YAxis = plot.Axes.Right;

            _renderedPlottables[instance.Id].Add(signalPlot);
        }

        // Add upper band reference line (0.7 = overbought)
        var upperBand = plot.Add.HorizontalLine(0.7);
        // An alpha of 0.5 makes the bands more visible than the zero lines used by the other
        // oscillators, which use 0.3.
        upperBand.LineColor = upperBandScottPlotColor.WithAlpha(0.5);
        upperBand.LineWidth = 1;
        upperBand.LinePattern = LinePattern.Dashed;
        upperBand.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(upperBand);

        // Add lower band reference line (0.3 = oversold)
        var lowerBand = plot.Add.HorizontalLine(0.3);
        lowerBand.LineColor = lowerBandScottPlotColor.WithAlpha(0.5);
        lowerBand.LineWidth = 1;
        lowerBand.LinePattern = LinePattern.Dashed;
        lowerBand.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(lowerBand);

        // Set axis limits - restore saved limits to preserve zoom/pan
        if (savedLimits.HasValue)
        {
            // Restored user limits take priority over the fixed 0 to 1 range, so a zoom the user
            // applied is kept.
            plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = savedLimits.Value;

            // Update the OscillatorPane's internal tracking
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
                }
            }
            catch
            {
                // If we can't update pane tracking, that's okay - limits are still set on the plot
            }
        }
        else
        {
            // First render - fix Y limits to [0, 1] range for consistent display
            plot.Axes.SetLimits(
                ((ScottPlot.IAxis)plot.Axes.Bottom).Min,
                ((ScottPlot.IAxis)plot.Axes.Bottom).Max,
                0,
                1,
                plot.Axes.Bottom,
                plot.Axes.Right);
            // The saved range keeps the X range from the Bottom axis and fixes Y to 0 to 1. For
            // example, if X spans 0 to 500, the cached limits are X 0 to 500 and Y 0 to 1.
            var limits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limits;
        }

        // Hide left axis for secondary indicator
        plot.Axes.Left.IsVisible = false;
    }
}
