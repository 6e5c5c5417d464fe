/*
 * Draws five volume-based and momentum oscillator indicators into their own ScottPlot panes, all
 * through the same sequence. Each renderer first chooses which axis limits to keep. It takes them
 * from the pane itself through reflection, or else from the limits the plot currently shows, or
 * else from the `_oscillatorAxisLimits` cache. It then clears the plot and the instance's entry in
 * `_renderedPlottables` and draws the series on the right axis. Finally it applies, caches and
 * pushes the chosen limits back to the pane. `_renderedPlottables`, `_oscillatorAxisLimits` and
 * the `_getOscillatorPane` delegate are shared state keyed by `instance.Id`.
 */
#pragma warning disable CS0067, CS1591, CS8625, CS8632, CS8603, CS8602, CS8600, CS8621, CS8629, CS8766, CS8765, CS8767
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Infrastructure.Rendering;

public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
  // ============================================================================
  // AD LINE
  // ============================================================================
  
  private void RenderAccumulationDistributionOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
  {
    // A view update returns here and leaves the plottables, the limits and both caches untouched,
    // so only other render reasons rebuild the pane.
    if (reason == RenderReason.ViewUpdate) return;

    AxisLimits? previousLimits = null;
    // Current limits count only when this instance already has tracked plottables, so a first
    // render does not adopt whatever limits a fresh plot happens to have.
    if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
    {
      // Limits are read on the bottom and right axes because every plottable below is bound to the
      // right Y axis.
      previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    // The pane is found by instance id through an optional delegate; if the delegate is unset, the
    // pane is null and only the plot and the cache supply limits.
    var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
    AxisLimits? userLimits = null;
    // Any exception from the reflective call is swallowed, and the code falls through to the other
    // limit sources.
    try
    {
      if (oscillatorPane != null)
      {
        // The pane's type is not known here, so the method is looked up by name; if it is absent,
        // or returns something other than `AxisLimits`, `userLimits` stays null.
        var getUserAxisLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
        userLimits = getUserAxisLimitsMethod?.Invoke(oscillatorPane, null) as AxisLimits?;
      }
    }
    catch { }

    // The order of preference is pane limits, then limits on screen before the rebuild, then the
    // cached value. For example, if the pane reports y 0..50 while the plot shows 0..100, the
    // pane's 0..50 is used.
    var axisLimitsToRestore = userLimits ?? previousLimits;
    if (axisLimitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
    {
      axisLimitsToRestore = _oscillatorAxisLimits[instance.Id];
    }

    // The limits were captured above, before this clear, so what gets restored reflects the view
    // as it was before the rebuild.
    plot.Clear();
    // The list is emptied in place or created, so the later `_renderedPlottables[instance.Id].Add`
    // calls always find a key.
    if (_renderedPlottables.TryGetValue(instance.Id, out var adPlottables)) adPlottables.Clear(); else _renderedPlottables[instance.Id] = new List<IPlottable>();
    plot.Legend.IsVisible = false;

    // A missing key or a null style value both fall back to the default color name before parsing.
    var adColor = instance.StyleValues.GetValueOrDefault("ADLineColor", "LightSeaGreen")?.ToString() ?? "LightSeaGreen";
    var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
    // `Convert.ToInt32` rounds a fractional width to the nearest even integer on ties, so 2.5
    // becomes 2 and 2.6 becomes 3.
    var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

    var mainColor = ParseColor(adColor);
    var lStyle = ParseLineStyle(lineStyle);

    if (instance.Series.ContainsKey("AD"))
    {
      var adData = instance.Series["AD"];
      var values = new double[adData.Count];

      // Null points become NaN rather than zero, so each value keeps its index and a missing point
      // is never read as a real zero.
      for (int i = 0; i < adData.Count; i++)
        values[i] = adData[i].Value.GetValueOrDefault(double.NaN);

      // The signal places each value at x equal to its index, which keeps it aligned with the bar
      // positions used by the other renderers.
      var signal = plot.Add.Signal(values);
      signal.Color = mainColor;
      signal.LineWidth = lineWidth;
      signal.LinePattern = lStyle;
      signal.Axes.YAxis = plot.Axes.Right;
    // Track rendered item
    _renderedPlottables[instance.Id].Add(signal);
    }

    var numericGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
    // Labels are scaled by magnitude. For example, 2,500,000 gives "2.50M", -1,500 gives "-1.50K"
    // and 999 gives "999.00". Formatting uses the current culture.
    numericGenerator.LabelFormatter = (double value) =>
    {
      var absValue = Math.Abs(value);
      if (absValue >= 1000000000)
        return (value / 1000000000).ToString("F2") + "B";
      else if (absValue >= 1000000)
        return (value / 1000000).ToString("F2") + "M";
      else if (absValue >= 1000)
        return (value / 1000).ToString("F2") + "K";
      else
        return value.ToString("F2");
    };
    plot.Axes.Right.TickGenerator = numericGenerator;

    // Restored limits are applied to the plot, written to the cache, and then handed to the pane,
    // so all three agree for the next render.
    if (axisLimitsToRestore.HasValue)
    {
      plot.Axes.SetLimits(axisLimitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = axisLimitsToRestore.Value;
      // A pane without `SetAxisLimits`, or one that throws, is ignored; the plot already carries
      // the limits.
      try
      {
        var setAxisLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
        setAxisLimitsMethod?.Invoke(oscillatorPane, new object?[] { axisLimitsToRestore.Value });
      }
      catch { }
    }
    else
    {
      // Autoscale happens only when no source supplied limits, and its result is cached so the
      // next data update restores it instead of rescaling.
      plot.Axes.AutoScale();
      _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    // The left axis is hidden because nothing is bound to it.
    plot.Axes.Left.IsVisible = false;
  }
  
  
  // ============================================================================
  // MONEY FLOW INDEX
  // ============================================================================
  
  private void RenderMoneyFlowIndexOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
  {
    // Same early return and three-source limit selection as the AD line renderer.
    if (reason == RenderReason.ViewUpdate) return;

    AxisLimits? previousLimits = null;
    if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
    {
      previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
    AxisLimits? userLimits = null;
    try
    {
      if (oscillatorPane != null)
      {
        var getUserAxisLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
        userLimits = getUserAxisLimitsMethod?.Invoke(oscillatorPane, null) as AxisLimits?;
      }
    }
    catch { }

    var axisLimitsToRestore = userLimits ?? previousLimits;
    if (axisLimitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
    {
      axisLimitsToRestore = _oscillatorAxisLimits[instance.Id];
    }

    plot.Clear();
    if (_renderedPlottables.TryGetValue(instance.Id, out var mfiPlottables)) mfiPlottables.Clear(); else _renderedPlottables[instance.Id] = new List<IPlottable>();
    plot.Legend.IsVisible = false;

    // The color key is `MFILineColor`, and its default is `DodgerBlue`.
    var mfiColor = instance.StyleValues.GetValueOrDefault("MFILineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
    var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
    var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

    var mainColor = ParseColor(mfiColor);
    var lStyle = ParseLineStyle(lineStyle);

    // Without an `MFI` series, no line is drawn, but the reference lines below are still added.
    if (instance.Series.ContainsKey("MFI"))
    {
      var mfiData = instance.Series["MFI"];
      var values = new double[mfiData.Count];

      for (int i = 0; i < mfiData.Count; i++)
        values[i] = mfiData[i].Value.GetValueOrDefault(double.NaN);

      var signal = plot.Add.Signal(values);
      signal.Color = mainColor;
      signal.LineWidth = lineWidth;
      signal.LinePattern = lStyle;
      signal.Axes.YAxis = plot.Axes.Right;
    // Track rendered item
    _renderedPlottables[instance.Id].Add(signal);
    }

    // Dashed, half-transparent gray guide lines at 20 and 80 sit on the right axis and are tracked
    // like the main line.
    var overboughtLine = plot.Add.HorizontalLine(20);
    overboughtLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.5);
    overboughtLine.LineWidth = 1;
    overboughtLine.LinePattern = LinePattern.Dashed;
    overboughtLine.Axes.YAxis = plot.Axes.Right;
    _renderedPlottables[instance.Id].Add(overboughtLine);

    var oversoldLine = plot.Add.HorizontalLine(80);
    oversoldLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.5);
    oversoldLine.LineWidth = 1;
    oversoldLine.LinePattern = LinePattern.Dashed;
    oversoldLine.Axes.YAxis = plot.Axes.Right;
    _renderedPlottables[instance.Id].Add(oversoldLine);

    var numericGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
    // Labels have no decimals, matching the 0..100 scale set below.
    numericGenerator.LabelFormatter = (double value) => value.ToString("F0");
    plot.Axes.Right.TickGenerator = numericGenerator;

    if (axisLimitsToRestore.HasValue)
    {
      plot.Axes.SetLimits(axisLimitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = axisLimitsToRestore.Value;
      try
      {
        var setAxisLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
        setAxisLimitsMethod?.Invoke(oscillatorPane, new object?[] { axisLimitsToRestore.Value });
      }
      catch { }
    }
    else
    {
      // With no limits to restore, the Y range is fixed to 0..100 rather than autoscaled, while X
      // keeps the bottom axis's current range. For example, a bottom axis at 0..300 gives limits
      // (0, 300, 0, 100), which are then cached.
      plot.Axes.SetLimits(plot.Axes.Bottom.Min, plot.Axes.Bottom.Max, 0, 100, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    plot.Axes.Left.IsVisible = false;
  }
  
  
  // ============================================================================
  // ON BALANCE VOLUME
  // ============================================================================
  
  private void RenderOnBalanceVolumeOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
  {
    // Same early return and limit selection as the other renderers.
    if (reason == RenderReason.ViewUpdate) return;

    AxisLimits? previousLimits = null;
    if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
    {
      previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
    AxisLimits? userLimits = null;
    try
    {
      if (oscillatorPane != null)
      {
        var getUserAxisLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
        userLimits = getUserAxisLimitsMethod?.Invoke(oscillatorPane, null) as AxisLimits?;
      }
    }
    catch { }

    var axisLimitsToRestore = userLimits ?? previousLimits;
    if (axisLimitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
    {
      axisLimitsToRestore = _oscillatorAxisLimits[instance.Id];
    }

    plot.Clear();
    if (_renderedPlottables.TryGetValue(instance.Id, out var obvPlottables)) obvPlottables.Clear(); else _renderedPlottables[instance.Id] = new List<IPlottable>();
    plot.Legend.IsVisible = false;

    // Style keys match the AD line renderer except for `OBVLineColor`, which defaults to
    // `DodgerBlue`.
    var obvColor = instance.StyleValues.GetValueOrDefault("OBVLineColor", "DodgerBlue")?.ToString() ?? "DodgerBlue";
    var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
    var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));

    var mainColor = ParseColor(obvColor);
    var lStyle = ParseLineStyle(lineStyle);

    // A missing `OBV` series leaves the pane with no plottables but still applies the axis setup.
    if (instance.Series.ContainsKey("OBV"))
    {
      var obvData = instance.Series["OBV"];
      var values = new double[obvData.Count];

      for (int i = 0; i < obvData.Count; i++)
        values[i] = obvData[i].Value.GetValueOrDefault(double.NaN);

      var signal = plot.Add.Signal(values);
      signal.Color = mainColor;
      signal.LineWidth = lineWidth;
      signal.LinePattern = lStyle;
      signal.Axes.YAxis = plot.Axes.Right;
    // Track rendered item
    _renderedPlottables[instance.Id].Add(signal);
    }

    // Same magnitude-suffix labels as the AD line, suited to large cumulative volume values.
    var numericGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
    numericGenerator.LabelFormatter = (double value) =>
    {
      var absValue = Math.Abs(value);
      if (absValue >= 1000000000)
        return (value / 1000000000).ToString("F2") + "B";
      else if (absValue >= 1000000)
        return (value / 1000000).ToString("F2") + "M";
      else if (absValue >= 1000)
        return (value / 1000).ToString("F2") + "K";
      else
        return value.ToString("F2");
    };
    plot.Axes.Right.TickGenerator = numericGenerator;

    if (axisLimitsToRestore.HasValue)
    {
      plot.Axes.SetLimits(axisLimitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = axisLimitsToRestore.Value;
      try
      {
        var setAxisLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
        setAxisLimitsMethod?.Invoke(oscillatorPane, new object?[] { axisLimitsToRestore.Value });
      }
      catch { }
    }
    else
    {
      // Autoscale runs only when no limits were found, and its result is cached for later renders.
      plot.Axes.AutoScale();
      _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    plot.Axes.Left.IsVisible = false;
  }
  
  // ============================================================================
  // ACCELERATOR OSCILLATOR
  // ============================================================================
  
  private void RenderAcceleratorOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
  {
    // Same early return and limit selection as the other renderers.
    if (reason == RenderReason.ViewUpdate) return;

    AxisLimits? previousLimits = null;
    if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
    {
      previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
    AxisLimits? userLimits = null;
    try
    {
      if (oscillatorPane != null)
      {
        var getUserAxisLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
        userLimits = getUserAxisLimitsMethod?.Invoke(oscillatorPane, null) as AxisLimits?;
      }
    }
    catch { }

    var axisLimitsToRestore = userLimits ?? previousLimits;
    if (axisLimitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
    {
      axisLimitsToRestore = _oscillatorAxisLimits[instance.Id];
    }

    plot.Clear();
    if (_renderedPlottables.TryGetValue(instance.Id, out var acPlottables)) acPlottables.Clear(); else _renderedPlottables[instance.Id] = new List<IPlottable>();
    plot.Legend.IsVisible = false;

    // The two style colors feed the four bar shades chosen below.
    var posColor = instance.StyleValues.GetValueOrDefault("PositiveColor", "Green")?.ToString() ?? "Green";
    var negColor = instance.StyleValues.GetValueOrDefault("NegativeColor", "Red")?.ToString() ?? "Red";

    var greenColor = ParseColor(posColor);
    var redColor = ParseColor(negColor);

    // Bars are built only from the `AC` series; the zero line is added whether or not it exists.
    if (instance.Series.ContainsKey("AC"))
    {
      var acData = instance.Series["AC"];
      var bars = new List<Bar>();
      
      for (int i = 0; i < acData.Count; i++)
      {
        var value = acData[i].Value;
        // Null or NaN points produce no bar, but later bars keep their own index as position, so
        // gaps stay in place.
        if (!value.HasValue || double.IsNaN(value.Value)) continue;

        // The first point counts as rising. Otherwise a bar rises only if it exceeds the previous
        // raw value, and a previous null becomes NaN, so the comparison is false and the bar
        // counts as falling.
        var isRising = i == 0 || value.Value > acData[i - 1].Value.GetValueOrDefault(double.NaN);
        // Sign picks the hue and direction picks the opacity, with zero counted as positive. For
        // example, -0.3 after -0.5 is rising, giving red at 0.8 alpha, while 0.2 after 0.4 gives
        // green at 0.5.
        var barColor = value.Value >= 0 
            ? (isRising ? greenColor.WithAlpha(0.8) : greenColor.WithAlpha(0.5))
            : (isRising ? redColor.WithAlpha(0.8) : redColor.WithAlpha(0.5));

        bars.Add(new Bar
        {
          Position = i,
          Value = value.Value,
          FillColor = barColor,
          LineWidth = 0
        });
      }

      // The bar plot is added even when every point was skipped and the list is empty.
      var barPlot = plot.Add.Bars(bars);
      barPlot.Axes.YAxis = plot.Axes.Right;
    // Track rendered item
    _renderedPlottables[instance.Id].Add(barPlot);
    }

    // A dotted, half-transparent gray line marks zero on the right axis and is tracked with the
    // bars.
    var zeroLine = plot.Add.HorizontalLine(0);
    zeroLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.5);
    zeroLine.LineWidth = 1;
    zeroLine.LinePattern = LinePattern.Dotted;
    zeroLine.Axes.YAxis = plot.Axes.Right;
    _renderedPlottables[instance.Id].Add(zeroLine);

    if (axisLimitsToRestore.HasValue)
    {
      plot.Axes.SetLimits(axisLimitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = axisLimitsToRestore.Value;
      try
      {
        var setAxisLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
        setAxisLimitsMethod?.Invoke(oscillatorPane, new object?[] { axisLimitsToRestore.Value });
      }
      catch { }
    }
    else
    {
      // Autoscale covers the bars and the zero line together, since both are on the right axis,
      // and the result is cached.
      plot.Axes.AutoScale();
      _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    plot.Axes.Left.IsVisible = false;
  }
  
  
  // ============================================================================
  // AWESOME OSCILLATOR
  // ============================================================================
  
  private void RenderAwesomeOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
  {
    // Same early return and limit selection as the other renderers.
    if (reason == RenderReason.ViewUpdate) return;

    AxisLimits? previousLimits = null;
    if (_renderedPlottables.ContainsKey(instance.Id) && _renderedPlottables[instance.Id].Count > 0)
    {
      previousLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
    AxisLimits? userLimits = null;
    try
    {
      if (oscillatorPane != null)
      {
        var getUserAxisLimitsMethod = oscillatorPane.GetType().GetMethod("GetUserAxisLimits");
        userLimits = getUserAxisLimitsMethod?.Invoke(oscillatorPane, null) as AxisLimits?;
      }
    }
    catch { }

    var axisLimitsToRestore = userLimits ?? previousLimits;
    if (axisLimitsToRestore == null && _oscillatorAxisLimits.ContainsKey(instance.Id))
    {
      axisLimitsToRestore = _oscillatorAxisLimits[instance.Id];
    }

    plot.Clear();
    if (_renderedPlottables.TryGetValue(instance.Id, out var aoPlottables)) aoPlottables.Clear(); else _renderedPlottables[instance.Id] = new List<IPlottable>();
    plot.Legend.IsVisible = false;

    var posColor = instance.StyleValues.GetValueOrDefault("PositiveColor", "Green")?.ToString() ?? "Green";
    var negColor = instance.StyleValues.GetValueOrDefault("NegativeColor", "Red")?.ToString() ?? "Red";

    var greenColor = ParseColor(posColor);
    var redColor = ParseColor(negColor);

    // Bars come from the `AO` series only; the zero line below is added either way.
    if (instance.Series.ContainsKey("AO"))
    {
      var aoData = instance.Series["AO"];
      var bars = new List<Bar>();
      
      for (int i = 0; i < aoData.Count; i++)
      {
        var value = aoData[i].Value;
        // Null or NaN points are skipped without shifting the positions of later bars.
        if (!value.HasValue || double.IsNaN(value.Value)) continue;

        // Direction follows the same rule as the accelerator bars: the first point rises, and a
        // null predecessor makes the bar count as falling.
        var isRising = i == 0 || value.Value > aoData[i - 1].Value.GetValueOrDefault(double.NaN);
        // Color depends only on direction, never on sign. For example, -2 after -3 is green and 5
        // after 6 is red, both at 0.8 alpha.
        var barColor = isRising ? greenColor.WithAlpha(0.8) : redColor.WithAlpha(0.8);

        bars.Add(new Bar
        {
          Position = i,
          Value = value.Value,
          FillColor = barColor,
          LineWidth = 0
        });
      }

      var barPlot = plot.Add.Bars(bars);
      barPlot.Axes.YAxis = plot.Axes.Right;
    // Track rendered item
    _renderedPlottables[instance.Id].Add(barPlot);
    }

    var zeroLine = plot.Add.HorizontalLine(0);
    zeroLine.LineColor = ScottPlot.Colors.Gray.WithAlpha(0.5);
    zeroLine.LineWidth = 1;
    zeroLine.LinePattern = LinePattern.Dotted;
    zeroLine.Axes.YAxis = plot.Axes.Right;
    _renderedPlottables[instance.Id].Add(zeroLine);

    // Restored limits go to the plot, the cache and the pane in that order, and failures on the
    // pane are ignored.
    if (axisLimitsToRestore.HasValue)
    {
      plot.Axes.SetLimits(axisLimitsToRestore.Value, plot.Axes.Bottom, plot.Axes.Right);
      _oscillatorAxisLimits[instance.Id] = axisLimitsToRestore.Value;
      try
      {
        var setAxisLimitsMethod = oscillatorPane?.GetType().GetMethod("SetAxisLimits");
        setAxisLimitsMethod?.Invoke(oscillatorPane, new object?[] { axisLimitsToRestore.Value });
      }
      catch { }
    }
    else
    {
      // Autoscale runs only when no limits came from the pane, the plot or the cache.
      plot.Axes.AutoScale();
      _oscillatorAxisLimits[instance.Id] = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
    }

    plot.Axes.Left.IsVisible = false;
  }
}
