using ScottPlot;
using ScottPlot.Plottables;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Infrastructure.Rendering;

public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
    /// <summary>
    /// Redraws a force index pane, keeping the user's zoom and pan across data refreshes. The order
    /// is fixed: read the limits, clear, redraw, then restore or autoscale.
    /// </summary>
    private void RenderForceIndexOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't recompute axis limits during view updates
        if (reason == RenderReason.ViewUpdate)
        {
            // A view update leaves the plot exactly as it is. No plottables are rebuilt and no
            // limits are stored.
            return;
        }

        // Capture current axis limits BEFORE any changes (to preserve user's zoom/pan)
        AxisLimits? currentLimits = null;
        // The plot's limits are read only if this instance already drew something. Before that,
        // the plot holds whatever limits it started with, not a view the user chose.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below, while the old series are still
            // on the plot.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Get oscillator pane to retrieve user's actual current view
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? paneUserLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is looked up by method name through reflection, so any pane type that
                // has a GetUserAxisLimits method works. If the pane is null, has no such method,
                // or the call throws, paneUserLimits stays null.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    // The "as AxisLimits?" cast gives null when the method returns null or
                    // something other than AxisLimits. In that case the next source is used.
                    paneUserLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // Silent fail - fallback to other methods
        }

        // Priority: pane user limits (most accurate) -> current limits -> saved stored limits
        AxisLimits? limitsToApply = paneUserLimits.HasValue ? paneUserLimits.Value :
                                    (currentLimits.HasValue ? currentLimits.Value : (AxisLimits?)null);

        // If no user limits captured yet (e.g., chart just loaded), use stored axis limits
        if (!limitsToApply.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            // The stored limits come from the last restore or autoscale for this instance id. They
            // cover a render where neither the pane nor the plot gave usable limits.
            limitsToApply = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot explicitly
        plot.Clear();

        // Clear rendered plottables and re-add them so Clear() doesn't break our references
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            // plot.Clear() drops every plottable, so the tracked list is emptied to stay in step.
            // It is reused rather than replaced, so any existing reference to the list stays
            // valid.
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide legend for oscillator plot (each pane is rendered independently)
        plot.Legend.IsVisible = false;

        // Get colors
        var forceColor = instance.StyleValues.GetValueOrDefault("ForceIndexLineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        // LineWidth is converted to an int, so a fractional value is rounded: 2.6 gives 3, and 2.5
        // gives 2 because of banker's rounding.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var color = ParseColor(forceColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Add force index line
        if (instance.Series.ContainsKey("ForceIndex"))
        {
            var data = instance.Series["ForceIndex"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // A null value becomes NaN so the point stays at its index. With values { 1, null,
                // 3 }, x = 1 is left as a gap and x = 2 still lines up with bar 2.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            // The x position of each point is its index in the series, which matches the bar
            // positions used in the other panes.
            var signal = plot.Add.Signal(valuesList);
            signal.Color = color;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePattern;
            signal.LegendText = instance.DisplayName;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add zero line
        var zeroLine = plot.Add.HorizontalLine(0, width: 2f);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1f;
        zeroLine.LinePattern = LinePattern.Dotted;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        zeroLine.Axes.YAxis = plot.Axes.Right;
        // The zero line is always drawn, even when the ForceIndex series is absent.
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Apply limits back (preserves user's zoom/pan across main chart updates)
        if (limitsToApply.HasValue)
        {
            // Limits are set only after all plottables exist, so they are not replaced by the
            // limits that adding items produces.
            plot.Axes.SetLimits(limitsToApply.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToApply.Value;

            // Also notify the oscillator pane of the restored limits
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null && oscillatorPane != null)
                {
                    // This pushes the restored limits back to the pane, so its own idea of the
                    // user view matches the plot for the next refresh. A failure here is swallowed
                    // and leaves the plot limits already set.
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { limitsToApply.Value });
                }
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            // First time rendering - auto-scale and store the result
            plot.Axes.AutoScale();
            // The autoscaled result is stored so the next render restores it instead of rescaling.
            var autoScaledLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = autoScaledLimits;
        }

        // Show Y-axis on right side - make the left axis invisible
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// Redraws a momentum pane. It uses the same capture, clear, redraw, restore sequence as the
    /// force index pane.
    /// </summary>
    private void RenderMomentumOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't recompute axis limits during view updates
        if (reason == RenderReason.ViewUpdate)
        {
            // A view update leaves the plot exactly as it is. No plottables are rebuilt and no
            // limits are stored.
            return;
        }

        // Capture current axis limits BEFORE any changes (to preserve user's zoom/pan)
        AxisLimits? currentLimits = null;
        // The plot's limits count as the user's view only once this instance has drawn something.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Get oscillator pane to retrieve user's actual current view
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? paneUserLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is reached through reflection by method name. A missing method, a null
                // pane or an exception leaves paneUserLimits null.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    // The cast yields null unless the method returns an AxisLimits value.
                    paneUserLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // Silent fail - fallback to other methods
        }

        // Priority: pane user limits (most accurate) -> current limits -> saved stored limits
        AxisLimits? limitsToApply = paneUserLimits.HasValue ? paneUserLimits.Value :
                                    (currentLimits.HasValue ? currentLimits.Value : (AxisLimits?)null);

        // If no user limits captured yet (e.g., chart just loaded), use stored axis limits
        if (!limitsToApply.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            // The stored limits are the last ones restored or autoscaled for this instance id.
            limitsToApply = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot explicitly
        plot.Clear();

        // Clear rendered plottables and re-add them so Clear() doesn't break our references
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            // The tracked list is emptied to match plot.Clear(), and the same list object is kept.
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide legend for oscillator plot (each pane is rendered independently)
        plot.Legend.IsVisible = false;

        // Get colors
        var momentumColor = instance.StyleValues.GetValueOrDefault("MomentumLineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        // LineWidth is rounded to an int, so 2.6 gives 3.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var color = ParseColor(momentumColor);
        var linePattern = ParseLineStyle(lineStyle);

        // Add momentum line
        if (instance.Series.ContainsKey("Momentum"))
        {
            var data = instance.Series["Momentum"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // A null value becomes NaN, which leaves a gap while keeping later points at their
                // own index.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            var signal = plot.Add.Signal(valuesList);
            signal.Color = color;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePattern;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add reference line at 100
        var zeroLine = plot.Add.HorizontalLine(100, width: 2f);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.5);
        zeroLine.LineWidth = 1f;
        zeroLine.LinePattern = LinePattern.Dashed;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Apply limits back (preserves user's zoom/pan across main chart updates)
        if (limitsToApply.HasValue)
        {
            // Limits are applied after every plottable is added, so adding them does not override
            // the restored view.
            plot.Axes.SetLimits(limitsToApply.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToApply.Value;

            // Also notify the oscillator pane of the restored limits
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null)
                {
                    // This keeps the pane's stored view in step with the plot. Errors are ignored
                    // and the plot limits stay as set.
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { limitsToApply.Value });
                }
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            // First time rendering - auto-scale and store the result
            plot.Axes.AutoScale();
            // The autoscaled limits are stored so later renders reuse them instead of rescaling.
            var autoScaledLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = autoScaledLimits;
        }

            // Show Y-axis on right side - make the left axis invisible
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// Redraws an OsMA histogram pane. It uses the same limit-preserving sequence as the line
    /// panes.
    /// </summary>
    private void RenderOsMAOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't recompute axis limits during view updates
        if (reason == RenderReason.ViewUpdate)
        {
            // A view update leaves the plot exactly as it is.
            return;
        }

        // Capture current axis limits BEFORE any changes (to preserve user's zoom/pan)
        AxisLimits? currentLimits = null;
        // The plot's limits are trusted as the user's view only after this instance has drawn
        // before.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Get oscillator pane to retrieve user's actual current view
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? paneUserLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is looked up by method name through reflection. A failure of any kind
                // leaves paneUserLimits null.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    paneUserLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // Silent fail - fallback to other methods
        }

        // Priority: pane user limits (most accurate) -> current limits -> saved stored limits
        AxisLimits? limitsToApply = paneUserLimits.HasValue ? paneUserLimits.Value :
                                    (currentLimits.HasValue ? currentLimits.Value : (AxisLimits?)null);

        // If no user limits captured yet (e.g., chart just loaded), use stored axis limits
        if (!limitsToApply.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            // The stored limits are the fallback when neither the pane nor the plot supplied
            // limits.
            limitsToApply = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot explicitly
        plot.Clear();

        // Clear rendered plottables and re-add them so Clear() doesn't break our references
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            // The tracked list is emptied to match plot.Clear(), and the same list object is
            // reused.
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide legend for oscillator plot (each pane is rendered independently)
        plot.Legend.IsVisible = false;

        // Get colors
        var osMAColor = instance.StyleValues.GetValueOrDefault("OsMAColor", "Silver")?.ToString() ?? "Silver";
        // lineWidth is read but no line here uses it. The bars have LineWidth 0.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var color = ParseColor(osMAColor);

        // Add OsMA bars (positive values more opaque than negative ones)
        if (instance.Series.ContainsKey("OsMA"))
        {
            var data = instance.Series["OsMA"];
            var barPositions = new List<ScottPlot.Bar>();

            for (int i = 0; i < data.Count; i++)
            {
                // Null values become NaN and are then skipped, so no bar is drawn for them.
                var value = data[i].Item2 ?? double.NaN;
                if (!double.IsNaN(value))
                {
                    // Position is the original index, not the count of bars added. This keeps gaps
                    // aligned: values { 1, null, -2 } give bars at 0 and 2.
                    barPositions.Add(new ScottPlot.Bar
                    {
                        Position = i,
                        Value = value,
                        FillColor = value >= 0 ? color.WithAlpha(0.7) : color.WithAlpha(0.5),
                        LineWidth = 0
                    });
                }
            }

            // If every value is null, an empty bar plot is still added and tracked.
            var barPlot = plot.Add.Bars(barPositions);
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            barPlot.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(barPlot);
        }

        // Add zero line
        var zeroLine = plot.Add.HorizontalLine(0, width: 2f);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1f;
        zeroLine.LinePattern = LinePattern.Dotted;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Apply limits back (preserves user's zoom/pan across main chart updates)
        if (limitsToApply.HasValue)
        {
            // Limits are applied only after all bars and the zero line exist.
            plot.Axes.SetLimits(limitsToApply.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToApply.Value;

            // Also notify the oscillator pane of the restored limits
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null)
                {
                    // This keeps the pane's stored view in step with the plot. Errors are ignored.
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { limitsToApply.Value });
                }
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            // First time rendering - auto-scale and store the result
            plot.Axes.AutoScale();
            // The autoscaled limits are stored so the next refresh restores them.
            var autoScaledLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = autoScaledLimits;
        }

        // Show Y-axis on right side - make the left axis invisible
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// Redraws a relative vigor index pane with the RVI and signal lines, using the same
    /// limit-preserving sequence.
    /// </summary>
    private void RenderRelativeVigorIndexOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't recompute axis limits during view updates
        if (reason == RenderReason.ViewUpdate)
        {
            // A view update leaves the plot exactly as it is.
            return;
        }

        // Capture current axis limits BEFORE any changes (to preserve user's zoom/pan)
        AxisLimits? currentLimits = null;
        // The plot's limits count as the user's view only after a previous draw for this id.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Get oscillator pane to retrieve user's actual current view
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? paneUserLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is reached by method name through reflection. Any failure leaves
                // paneUserLimits null.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    paneUserLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // Silent fail - fallback to other methods
        }

        // Priority: pane user limits (most accurate) -> current limits -> saved stored limits
        AxisLimits? limitsToApply = paneUserLimits.HasValue ? paneUserLimits.Value :
                                    (currentLimits.HasValue ? currentLimits.Value : (AxisLimits?)null);

        // If no user limits captured yet (e.g., chart just loaded), use stored axis limits
        if (!limitsToApply.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            // The stored limits are the last ones applied or autoscaled for this id.
            limitsToApply = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot explicitly
        plot.Clear();

        // Clear rendered plottables and re-add them so Clear() doesn't break our references
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            // The tracked list is emptied to match plot.Clear(), and the same list object is kept.
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide legend for oscillator plot (each pane is rendered independently)
        plot.Legend.IsVisible = false;

        // Get colors
        var rviColor = instance.StyleValues.GetValueOrDefault("RVILineColor", "Green")?.ToString() ?? "Green";
        var signalColor = instance.StyleValues.GetValueOrDefault("SignalLineColor", "Red")?.ToString() ?? "Red";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var signalLineStyle = instance.StyleValues.GetValueOrDefault("SignalLineStyle", "Solid")?.ToString() ?? "Solid";
        // Both lines share one width, rounded to an int.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var rvicolor = ParseColor(rviColor);
        var signalcolor = ParseColor(signalColor);
        var linePatternRVI = ParseLineStyle(lineStyle);
        var linePatternSignal = ParseLineStyle(signalLineStyle);

        // Add RVI line
        if (instance.Series.ContainsKey("RVI"))
        {
            var data = instance.Series["RVI"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // A null value becomes NaN, keeping the remaining points at their own index.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            var signal = plot.Add.Signal(valuesList);
            signal.Color = rvicolor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePatternRVI;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add Signal line
        if (instance.Series.ContainsKey("Signal"))
        {
            var data = instance.Series["Signal"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // The signal series is indexed the same way, so both lines share x positions.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            var signal = plot.Add.Signal(valuesList);
            signal.Color = signalcolor;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePatternSignal;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add zero line
        var zeroLine = plot.Add.HorizontalLine(0, width: 2f);
        zeroLine.LineColor = Colors.Gray.WithAlpha(0.3);
        zeroLine.LineWidth = 1f;
        zeroLine.LinePattern = LinePattern.Dotted;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        zeroLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(zeroLine);

        // Apply limits back (preserves user's zoom/pan across main chart updates)
        if (limitsToApply.HasValue)
        {
            // Limits are applied after both lines and the zero line are added.
            plot.Axes.SetLimits(limitsToApply.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToApply.Value;

            // Also notify the oscillator pane of the restored limits
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null)
                {
                    // This keeps the pane's stored view in step with the plot. Errors are ignored.
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { limitsToApply.Value });
                }
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            // First time rendering - auto-scale and store the result
            plot.Axes.AutoScale();
            // The autoscaled limits are stored for the next refresh.
            var autoScaledLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = autoScaledLimits;
        }

        // Show Y-axis on right side - make the left axis invisible
        plot.Axes.Left.IsVisible = false;
    }

    /// <summary>
    /// Redraws a stochastic pane with the %K and %D lines and the 80 and 20 levels. A first render
    /// fixes the y range to 0 through 100 instead of autoscaling.
    /// </summary>
    private void RenderStochasticOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
    {
        // Don't recompute axis limits during view updates
        if (reason == RenderReason.ViewUpdate)
        {
            // A view update leaves the plot exactly as it is.
            return;
        }

        // Capture current axis limits BEFORE any changes (to preserve user's zoom/pan)
        AxisLimits? currentLimits = null;
        // The plot's limits count as the user's view only after a previous draw for this id.
        if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
        {
            // These limits must be read before plot.Clear() below.
            currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
        }

        // Get oscillator pane to retrieve user's actual current view
        var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
        AxisLimits? paneUserLimits = null;
        try
        {
            if (oscillatorPane != null)
            {
                // The pane is reached by method name through reflection. Any failure leaves
                // paneUserLimits null.
                var getUserLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
                if (getUserLimitsMethod != null)
                {
                    paneUserLimits = getUserLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
                }
            }
        }
        catch
        {
            // Silent fail - fallback to other methods
        }

        // Priority: pane user limits (most accurate) -> current limits -> saved stored limits
        AxisLimits? limitsToApply = paneUserLimits.HasValue ? paneUserLimits.Value :
                                    (currentLimits.HasValue ? currentLimits.Value : (AxisLimits?)null);

        // If no user limits captured yet (e.g., chart just loaded), use stored axis limits
        if (!limitsToApply.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
        {
            // The stored limits are the last ones applied for this id.
            limitsToApply = _oscillatorAxisLimits[instance.Id];
        }

        // Clear the plot explicitly
        plot.Clear();

        // Clear rendered plottables and re-add them so Clear() doesn't break our references
        if (_renderedPlottables.TryGetValue(instance.Id, out var plottables))
        {
            // The tracked list is emptied to match plot.Clear(), and the same list object is kept.
            plottables.Clear();
        }
        else
        {
            _renderedPlottables[instance.Id] = new List<IPlottable>();
        }

        // Hide legend for oscillator plot (each pane is rendered independently)
        plot.Legend.IsVisible = false;

        // Get colors
        var mainColor = instance.StyleValues.GetValueOrDefault("MainLineColor", "LightSeaGreen")?.ToString() ?? "LightSeaGreen";
        var signalColor = instance.StyleValues.GetValueOrDefault("SignalLineColor", "Red")?.ToString() ?? "Red";
        var overboughtColor = instance.StyleValues.GetValueOrDefault("OverboughtColor", "Red")?.ToString() ?? "Red";
        var oversoldColor = instance.StyleValues.GetValueOrDefault("OversoldColor", "Green")?.ToString() ?? "Green";
        var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
        var signalLineStyle = instance.StyleValues.GetValueOrDefault("SignalLineStyle", "Dotted")?.ToString() ?? "Dotted";
        // The main and signal lines share this width, rounded to an int.
        var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

        var mainColorParsed = ParseColor(mainColor);
        var signalColorParsed = ParseColor(signalColor);
        var overboughtColorParsed = ParseColor(overboughtColor);
        var oversoldColorParsed = ParseColor(oversoldColor);
        var linePatternMain = ParseLineStyle(lineStyle);
        var linePatternSignal = ParseLineStyle(signalLineStyle);

        // Add Main (%K) line
        if (instance.Series.ContainsKey("Main"))
        {
            var data = instance.Series["Main"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // A null value becomes NaN so later points keep their own index.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            var signal = plot.Add.Signal(valuesList);
            signal.Color = mainColorParsed;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePatternMain;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add Signal (%D) line
        if (instance.Series.ContainsKey("Signal"))
        {
            var data = instance.Series["Signal"];
            var valuesList = new double[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                // The signal values use the same indexing as the main line.
                valuesList[i] = data[i].Item2 ?? double.NaN;
            }

            var signal = plot.Add.Signal(valuesList);
            signal.Color = signalColorParsed;
            signal.LineWidth = lineWidth;
            signal.LinePattern = linePatternSignal;
            // Try right-hand axis for oscillator panes (shows Y-axis on right side)
            signal.Axes.YAxis = plot.Axes.Right;
            _renderedPlottables[instance.Id].Add(signal);
        }

        // Add overbought and oversold lines
        var overboughtLine = plot.Add.HorizontalLine(80, width: 2f);
        overboughtLine.LineColor = overboughtColorParsed.WithAlpha(0.5);
        overboughtLine.LineWidth = 1f;
        overboughtLine.LinePattern = LinePattern.Dashed;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        overboughtLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(overboughtLine);

        // The oversold line is drawn at 50% alpha, the same as the overbought line.
        var oversoldLine = plot.Add.HorizontalLine(20, width: 2f);
        oversoldLine.LineColor = oversoldColorParsed.WithAlpha(0.5);
        oversoldLine.LineWidth = 1f;
        oversoldLine.LinePattern = LinePattern.Dashed;
        // Try right-hand axis for oscillator panes (shows Y-axis on right side)
        oversoldLine.Axes.YAxis = plot.Axes.Right;
        _renderedPlottables[instance.Id].Add(oversoldLine);

        // Apply limits back (preserves user's zoom/pan across main chart updates)
        if (limitsToApply.HasValue)
        {
            // Limits are applied after both lines and both level lines are added.
            plot.Axes.SetLimits(limitsToApply.Value, plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = limitsToApply.Value;

            // Also notify the oscillator pane of the restored limits
            try
            {
                var setLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
                if (setLimitsMethod != null)
                {
                    // This keeps the pane's stored view in step with the plot. Errors are ignored.
                    setLimitsMethod.Invoke(oscillatorPane, new object[] { limitsToApply.Value });
                }
            }
            catch
            {
                // Silent fail
            }
        }
        else
        {
            // First time rendering - Stochastic uses 0-100 scale, enforce scale boundaries
            plot.Axes.SetLimits(
                plot.Axes.Bottom.Min,
                plot.Axes.Bottom.Max,
                0,
                100,
                plot.Axes.Bottom,
                plot.Axes.Right);
            // The stored limits keep the bottom axis as it was and use 0 to 100 for the right
            // axis.
            var autoScaledLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
            _oscillatorAxisLimits[instance.Id] = autoScaledLimits;
        }

        // Show Y-axis on right side - make the left axis invisible
        plot.Axes.Left.IsVisible = false;
    }
}
