using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.Domain;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure;

namespace GARVARIA.Infrastructure.Rendering;

public partial class ScottPlotIndicatorRenderer : IIndicatorRenderer
{
	private void RenderGenericOscillator(IndicatorInstance instance, IndicatorDefinition definition, Plot plot, RenderReason reason = RenderReason.DataUpdate)
	{
		// OPTIMIZATION: Don't re-render generic oscillators on view-only changes
		// They're plotted on Right axis which manages its own zoom/pan
		if (reason == RenderReason.ViewUpdate)
			return;
		
		// Add this specific oscillator to the layout manager
		// Get the oscillator pane to access its persistent axis if available
		var oscillatorPane = _getOscillatorPane?.Invoke(instance.Id);
		// Limits are looked up in this order: the pane's own saved limits, then this renderer's
		// per-instance cache, then autoscale.
		AxisLimits? savedLimits = null;
		
		try
		{
			if (oscillatorPane != null)
			{
				// Try to get saved limits from the pane's Plot
				var paneType = oscillatorPane.GetType();
				var getAxisLimitsMethod = paneType.GetMethod("GetUserAxisLimits");
				if (getAxisLimitsMethod != null)
				{
					// Reflection is used so any pane type exposing GetUserAxisLimits works. If
					// that method returns anything other than an AxisLimits, the "as" cast gives
					// null and the cached limits are used instead.
					savedLimits = getAxisLimitsMethod.Invoke(oscillatorPane, null) as AxisLimits?;
					if (savedLimits.HasValue)
						System.Diagnostics.Debug.WriteLine($"[Oscillator Render] Got saved limits from pane for {instance.Id}: Y[{savedLimits.Value.Bottom:F1}, {savedLimits.Value.Top:F1}]");
				}
			}
		}
		catch (Exception ex)
		{
			// Any reflection failure is only logged, so rendering carries on with the cached
			// limits or with autoscale.
			System.Diagnostics.Debug.WriteLine($"[Oscillator Render] Failed to get saved limits: {ex.Message}");
		}
		
		// Fallback to internal cache if pane didn't have limits
		if (!savedLimits.HasValue && _oscillatorAxisLimits.ContainsKey(instance.Id))
		{
			savedLimits = _oscillatorAxisLimits[instance.Id];
			System.Diagnostics.Debug.WriteLine($"[Oscillator Render] Using cached limits for {instance.Id}");
		}
		
		// Get color and line settings
		var color = instance.StyleValues.GetValueOrDefault("LineColor", "Blue")?.ToString() ?? "Blue";
		var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
		var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));
		
		var scottPlotColor = ParseColor(color);
		var scottPlotLineStyle = ParseLineStyle(lineStyle);
		
		// Create and register the oscillator axis
		var oscillatorAxis = plot.Axes.Right;
		_oscillatorLayout.AddOscillator(instance.Id, oscillatorAxis);
		
		// Track that we're adding plottables for this indicator
		if (!_renderedPlottables.ContainsKey(instance.Id))
			_renderedPlottables[instance.Id] = new List<IPlottable>();
		
		// Render the indicator line
		if (instance.Values != null && instance.Values.Count > 0)
		{
			var values = new double[instance.Values.Count];
			var points = new List<IndicatorPoint>();
			
			for (int i = 0; i < instance.Values.Count; i++)
			{
				var (time, value) = instance.Values[i];
				// Missing values become NaN rather than being skipped, so array position i stays
				// equal to bar index i and the Signal line shows a gap there.
				values[i] = value ?? double.NaN;
				
				if (value.HasValue)
				{
					points.Add(new IndicatorPoint
					{
						Index = i,
						Time = time,
						Value = value.Value,
						IndicatorName = instance.DisplayName,
						InstanceId = instance.Id,
						IsOscillator = true  // Mark as oscillator value
					});
				}
			}
			
			var plottable = plot.Add.Signal(values);
			plottable.Color = scottPlotColor;
			plottable.LineWidth = lineWidth;
			plottable.LinePattern = scottPlotLineStyle;
			plottable.LegendText = instance.DisplayName;
			plottable.Axes.YAxis = oscillatorAxis;
			plottable.Axes.XAxis = plot.Axes.Bottom;
			
			_renderedPlottables[instance.Id].Add(plottable);
			
			if (points.Count > 0)
				_indicatorPoints[instance.Id] = points;
		}
		
		// Set axis limits: prefer saved limits, otherwise autoscale
		if (savedLimits.HasValue)
		{
			// Restore saved range (preserves zoom/pan on refresh)
			plot.Axes.SetLimits(savedLimits.Value, plot.Axes.Bottom, oscillatorAxis);
			// Whichever limits were applied are written back to the cache, so a later render falls
			// back to them if the pane returns none.
			_oscillatorAxisLimits[instance.Id] = savedLimits.Value;
			
			// Also update the pane's saved limits to keep them in sync
			try
			{
				var paneType = oscillatorPane?.GetType();
				var setAxisLimitsMethod = paneType?.GetMethod("SetAxisLimits");
				if (setAxisLimitsMethod != null && oscillatorPane != null)
				{
					setAxisLimitsMethod.Invoke(oscillatorPane, new object[] { savedLimits.Value });
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine($"[Oscillator Render] Failed to update pane limits: {ex.Message}");
			}
		}
		else
		{
			// First render - autoscale
			plot.Axes.AutoScale();
			var limits = plot.Axes.GetLimits(plot.Axes.Bottom, oscillatorAxis);
			_oscillatorAxisLimits[instance.Id] = limits;
		}
		
		// Autoscale again without inverting the horizontal axis, unless saved limits were restored
		if (!savedLimits.HasValue)
			plot.Axes.AutoScale(invertX: false);
	}

	private void RenderSingleSeries(IndicatorInstance instance, IndicatorDefinition definition, Plot plot)
	{
		// This is for indicators with a single "Value" series (RSI, CCI, ATR, etc.)
		var color = instance.StyleValues.GetValueOrDefault("LineColor", "Blue")?.ToString() ?? "Blue";
		var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
		var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));
		
		var scottPlotColor = ParseColor(color);
		var scottPlotLineStyle = ParseLineStyle(lineStyle);
		
		// Extract values, handling nulls
		var validValues = new List<(int Index, DateTime Time, double Value)>();
		for (int i = 0; i < instance.Values.Count; i++)
		{
			var (time, value) = instance.Values[i];
			if (value.HasValue)
				validValues.Add((i, time, value.Value));
		}
		
		if (validValues.Count == 0)
			return;
		
		// Extract and store point data BEFORE adding plottables
		var indices = new double[instance.Values.Count];
		for (int i = 0; i < instance.Values.Count; i++)
		{
			var (_, value) = instance.Values[i];
			indices[i] = value ?? double.NaN;
		}
		
		// Store indicator point data for hover BEFORE adding to plot
		_indicatorPoints[instance.Id] = validValues.Select(p => new IndicatorPoint
		{
			Index = p.Index,
			Time = p.Time,
			Value = p.Value,
			IndicatorName = instance.DisplayName,
			InstanceId = instance.Id
		}).ToList();
		
		var plottable = plot.Add.Signal(indices);
		plottable.Color = scottPlotColor;
		plottable.LineWidth = lineWidth;
		plottable.LinePattern = scottPlotLineStyle;
		plottable.LegendText = instance.DisplayName;
		plottable.Axes.YAxis = plot.Axes.Right;
		
		// Track for cleanup
		if (!_renderedPlottables.ContainsKey(instance.Id))
			_renderedPlottables[instance.Id] = new List<IPlottable>();
		_renderedPlottables[instance.Id].Add(plottable);
	}

	private void RenderMultiSeries(IndicatorInstance instance, IndicatorDefinition definition, Plot plot)
	{
		// This handles MACD, Stochastic, Bollinger, etc. with multiple outputs
		// Multiple series need to be plotted on the Right axis
		
		// Track plottables before clearing
		if (!_renderedPlottables.ContainsKey(instance.Id))
			_renderedPlottables[instance.Id] = new List<IPlottable>();
		else
		{
			// Clear existing plottables
			var existingPlottables = _renderedPlottables[instance.Id].ToList();
			foreach (var plottable in existingPlottables)
				plot.Remove(plottable);
			_renderedPlottables[instance.Id].Clear();
		}
		
		// Get the current visible range to only render visible bars + buffer
		var currentLimits = plot.Axes.GetLimits(plot.Axes.Bottom, plot.Axes.Right);
		// The render window spans the current view plus 50 bars on each side. For example, Left
		// 120.3 and Right 200.2 give start 70 and end 251. The start never drops below 0.
		int visibleStartIndex = Math.Max(0, (int)Math.Floor(currentLimits.Left) - 50); // 50 bar buffer
		int visibleEndIndex = (int)Math.Ceiling(currentLimits.Right) + 50; // 50 bar buffer for rendering
		
		// Get global style defaults
		var lineStyle = instance.StyleValues.GetValueOrDefault("LineStyle", "Solid")?.ToString() ?? "Solid";
		var lineWidth = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("LineWidth", 2));
		var scottPlotLineStyle = ParseLineStyle(lineStyle);
		
		// Store indicator points for hover
		var points = new List<IndicatorPoint>();
		
		// Get levels from instance input values for styling
		var levelStyles = new Dictionary<int, IndicatorLevel>();
		if (instance.InputValues.TryGetValue("Levels", out var levelsObj))
		{
			if (levelsObj is List<IndicatorLevel> levels)
			{
				foreach (var level in levels)
				{
					// Levels are keyed by value, so if two levels share a value the later one
					// wins.
					levelStyles[level.Value] = level;
				}
			}
		}
		
		// Palette for dynamic series (for MA types and other dynamic series)
		var colorPalette = new[] { 
			Colors.Orange, 
			Colors.Purple, 
			Colors.Green, 
			Colors.Red, 
			Colors.Cyan, 
			Colors.Magenta, 
			Colors.Yellow
		};
		int colorIndex = 0;
		
		// Render each series
		foreach (var seriesEntry in instance.Series.OrderBy(s => GetSeriesOrder(s.Key, definition)))
		{
			var seriesName = seriesEntry.Key;
			var seriesValues = seriesEntry.Value;
			
			if (seriesValues == null || seriesValues.Count == 0)
				continue;
			
			// Initialize defaults for this series
			var scottPlotColor = Colors.Blue;
			LinePattern seriesLinePattern = scottPlotLineStyle;
			int seriesLineWidth = lineWidth;
			string description = "";
			
			// Special handling for Ichimoku Kinko Hyo (IchiType) - check this FIRST
			if (instance.Series.Count == 1 && seriesName == instance.Type) // IchiType case
			{
				var lineColor = instance.StyleValues.GetValueOrDefault("LineColor", "")?.ToString();
				scottPlotColor = !string.IsNullOrEmpty(lineColor) ? ParseColor(lineColor) : Colors.Blue;
			}
			// Special handling for Moving Average (MA series name without _ suffix)
			else if (seriesName == "MA") // MAType case
			{
				var lineColor = instance.StyleValues.GetValueOrDefault("LineColor", "")?.ToString();
				scottPlotColor = !string.IsNullOrEmpty(lineColor) ? ParseColor(lineColor) : Colors.Blue;
			}
			// Special handling for horizontal levels (Level_XX where XX is a number) - MUST check BEFORE generic fallbacks
			else if (seriesName.StartsWith("Level_"))
			{
				// "Level_70" parses to 70 and is matched against the configured levels by integer
				// value. If no level has that value, or the suffix isn't an integer, the series
				// gets the next palette color.
				if (int.TryParse(seriesName.Substring("Level_".Length), out int levelValue) && levelStyles.TryGetValue(levelValue, out var level))
				{
					scottPlotColor = ParseColor(level.LineColor);
					seriesLinePattern = ParseLineStyle(level.LineStyle);
					seriesLineWidth = level.LineWidth;
					description = level.Description;
				}
				else
				{
					scottPlotColor = colorPalette[colorIndex % colorPalette.Length];
					colorIndex++;
				}
			}
			else
			{
			
				// Find output definition
				var outputDef = definition.Outputs.FirstOrDefault(o => o.Name == seriesName);
				
				// Apply global defaults from definition first
				int styleLineWidth = lineWidth;
				string styleLineStyleStr = lineStyle;
				string? seriesColor = null;
				
				// Check for series-specific overrides (e.g., UpperLineColor for bands, MAColor for Ichimoku)
				var colorKey = $"{seriesName}Color";
				var lineColorKey = $"{seriesName}LineColor";
				// Color is resolved in this order: "{series}Color", then "{series}LineColor", then
				// the output definition's LineColor, then blue. For the "Upper" series, UpperColor
				// is checked first.
				var colorValue = instance.StyleValues.GetValueOrDefault(colorKey, null) ?? 
								  instance.StyleValues.GetValueOrDefault(lineColorKey, null);
				
				if (colorValue != null && !string.IsNullOrEmpty(colorValue.ToString()))
				{
					seriesColor = colorValue.ToString();
				}
				else if (outputDef?.DefaultStyles != null && outputDef.DefaultStyles.TryGetValue("LineColor", out var defaultColor))
				{
					seriesColor = defaultColor.ToString();
				}
				
				scottPlotColor = seriesColor != null ? ParseColor(seriesColor) : Colors.Blue;
				
				var widthKey = $"{seriesName}Width";
				var widthValue = instance.StyleValues.GetValueOrDefault(widthKey, null);
				
				// A per-series width that doesn't parse as an integer falls through to the
				// definition default, and then to the global LineWidth.
				if (widthValue != null && int.TryParse(widthValue.ToString(), out var parsedWidth))
				{
					styleLineWidth = parsedWidth;
				}
				else if (outputDef?.DefaultStyles != null && outputDef.DefaultStyles.TryGetValue("LineWidth", out var defaultWidth))
				{
					if (defaultWidth is int w) styleLineWidth = w;
					else styleLineWidth = Convert.ToInt32(defaultWidth);
				}
				
				var styleKey = $"{seriesName}Style";
				var styleValue = instance.StyleValues.GetValueOrDefault(styleKey, null);
				
				if (styleValue != null && !string.IsNullOrEmpty(styleValue.ToString()))
				{
					styleLineStyleStr = styleValue.ToString();
				}
				else if (outputDef?.DefaultStyles != null && outputDef.DefaultStyles.TryGetValue("LineStyle", out var defaultStyle))
				{
					styleLineStyleStr = defaultStyle.ToString();
				}
				
				seriesLineWidth = styleLineWidth;
				seriesLinePattern = ParseLineStyle(styleLineStyleStr);
			}
		
			// Now render with the determined styles
			// OPTIMIZATION: Only render visible points (already calculated visibleStartIndex and visibleEndIndex above)
			// Clamp the range to valid data indices
			int renderStart = Math.Max(0, visibleStartIndex);
			// The end is clamped to the last valid index of this series, so a view past the data
			// still yields a valid window.
			int renderEnd = Math.Min(seriesValues.Count - 1, visibleEndIndex);
			
			if (renderStart < seriesValues.Count && renderEnd >= 0 && renderStart <= renderEnd)
			{
				// Create values array only for visible range
				var values = new double[seriesValues.Count];
				var visibleValues = new List<(int Index, DateTime Time, double Value)>();
				
				for (int i = 0; i < seriesValues.Count; i++)
				{
					var (seriesTime, value) = seriesValues[i];
					if (value.HasValue)
					{
						values[i] = value.Value;
						
						// Only track visible points for hover/display
						if (i >= renderStart && i <= renderEnd)
						{
							visibleValues.Add((i, seriesTime, value.Value));
						}
					}
					else
					{
						values[i] = double.NaN;
					}
				}
				
				// Store only visible indicator points for hover/display
				if (visibleValues.Count > 0)
				{
					points.AddRange(visibleValues.Select(p => new IndicatorPoint
					{
						Index = p.Index,
						Time = p.Time,
						Value = p.Value,
						IndicatorName = $"{instance.DisplayName} ({seriesName})",
						InstanceId = instance.Id,
						Description = description
					}));
					
					var plottable = plot.Add.Signal(values);
					plottable.Color = scottPlotColor;
					plottable.LineWidth = seriesLineWidth;
					plottable.LinePattern = seriesLinePattern;
					plottable.LegendText = $"{instance.DisplayName} ({seriesName})";
					plottable.Axes.YAxis = plot.Axes.Right;
					
					_renderedPlottables[instance.Id].Add(plottable);
				}
			}
		}
		
		// Store indicator points for hover
		if (points.Count > 0)
			_indicatorPoints[instance.Id] = points;
		
		// Handle special fill cases for specific indicators
		// Bollinger Bands - fill between bands
		if (instance.Series.ContainsKey("Upper") && instance.Series.ContainsKey("Lower") && 
			(instance.StyleValues.GetValueOrDefault("FillBands", false) as bool? ?? false))
		{
			RenderBandFill(instance, plot);
		}
		
		// Ichimoku - cloud fill between Span A and Span B
		if (instance.Series.ContainsKey("SpanA") && instance.Series.ContainsKey("SpanB") && 
			(instance.StyleValues.GetValueOrDefault("FillCloud", true) as bool? ?? true))
		{
			RenderIchimokuCloud(instance, plot);
		}
	}

	private void RenderBandFill(IndicatorInstance instance, Plot plot)
	{
		// Fill region between Upper and Lower bands
		var upperValues = instance.Series["Upper"];
		var lowerValues = instance.Series["Lower"];
		
		if (upperValues.Count == 0 || lowerValues.Count == 0)
			return;
		
		// Create arrays for fill
		var fillX = new List<double>();
		var upperY = new List<double>();
		var lowerY = new List<double>();
		
		// Only indices where both bands exist are filled, up to the length of the shorter series.
		// Each x is the bar index.
		var minCount = Math.Min(upperValues.Count, lowerValues.Count);
		for (int i = 0; i < minCount; i++)
		{
			var (time, upper) = upperValues[i];
			var (_, lower) = lowerValues[i];
			
			if (upper.HasValue && lower.HasValue)
			{
				fillX.Add(i);
				upperY.Add(upper.Value);
				lowerY.Add(lower.Value);
			}
		}
		
		if (fillX.Count > 0)
		{
			// Fill color with slight transparency
			var fillColor = Colors.Blue.WithAlpha(0.1);
			
			// The fill is drawn on the Right axis, like the band lines, so it lines up with them.
			var fillPlottable = plot.Add.FillY(fillX.ToArray(), lowerY.ToArray(), upperY.ToArray());
			fillPlottable.FillColor = fillColor;
			fillPlottable.LineWidth = 0;
			fillPlottable.Axes.YAxis = plot.Axes.Right;
			
			_renderedPlottables[instance.Id].Add(fillPlottable);
		}
	}

	private void RenderIchimokuCloud(IndicatorInstance instance, Plot plot)
	{
		// Fill region between Span A and Span B (the cloud)
		var spanAValues = instance.Series["SpanA"];
		var spanBValues = instance.Series["SpanB"];
		
		if (spanAValues.Count == 0 || spanBValues.Count == 0)
			return;
		
		var bullishColor = instance.StyleValues.GetValueOrDefault("BullishCloudColor", "Green")?.ToString() ?? "Green";
		var bearishColor = instance.StyleValues.GetValueOrDefault("BearishCloudColor", "Red")?.ToString() ?? "Red";
		var opacity = Convert.ToInt32(instance.StyleValues.GetValueOrDefault("CloudOpacity", 30));
		
		// CloudOpacity is a percentage: the default 30 becomes an alpha of 0.3.
		Color bullishCloudColor = ParseColor(bullishColor).WithAlpha(opacity / 100.0);
		Color bearishCloudColor = ParseColor(bearishColor).WithAlpha(opacity / 100.0);
		
		// The cloud shift defaults to 26 bars when no Kijun input is set.
		var displacement = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Kijun", 26));
		
		// Build cloud arrays with color changes based on which span is above
		// Cloud is filled from Span A to Span B, displaced into the future
		var minCount = Math.Min(spanAValues.Count, spanBValues.Count);
		var segmentX = new List<double>();
		var segmentSpanA = new List<double>();
		var segmentSpanB = new List<double>();
		bool? isBullishSegment = null;  // null = not yet determined

		for (int i = 0; i < minCount; i++)
		{
			// The fill is displaced forward by the Kijun period
			// SpanA[i] and SpanB[i] represent future cloud values to be plotted at index [i + displacement]
			var fillIndex = i + displacement;
			
			var (_, spanA) = spanAValues[i];
			var (_, spanB) = spanBValues[i];
			
			if (spanA.HasValue && spanB.HasValue)
			{
				// When the spans are equal, the point counts as bullish.
				var isBullish = spanA.Value >= spanB.Value;
				
				// If boundary changes, render the completed segment
				if (isBullishSegment.HasValue && isBullishSegment.Value != isBullish && segmentX.Count > 0)
				{
					RenderCloudSegment(plot, segmentX, segmentSpanA, segmentSpanB, 
						isBullishSegment.Value ? bullishCloudColor : bearishCloudColor, instance.Id);
					
					segmentX.Clear();
					segmentSpanA.Clear();
					segmentSpanB.Clear();
				}

				segmentX.Add(fillIndex);
				segmentSpanA.Add(spanA.Value);
				segmentSpanB.Add(spanB.Value);
				isBullishSegment = isBullish;
			}
			else
			{
				// Handle missing values - close segment if we have complete data
				if (segmentX.Count > 0 && isBullishSegment.HasValue)
				{
					RenderCloudSegment(plot, segmentX, segmentSpanA, segmentSpanB,
						isBullishSegment.Value ? bullishCloudColor : bearishCloudColor, instance.Id);
					
					segmentX.Clear();
					segmentSpanA.Clear();
					segmentSpanB.Clear();
					// After a gap, the bullish state is reset, so the next valid point picks the
					// new segment's color itself.
					isBullishSegment = null;
				}
			}
		}
		
		// The final open segment is drawn here, because the loop only draws a segment when the
		// sign flips or a gap appears.
		if (segmentX.Count > 0 && isBullishSegment.HasValue)
		{
			RenderCloudSegment(plot, segmentX, segmentSpanA, segmentSpanB,
				isBullishSegment.Value ? bullishCloudColor : bearishCloudColor, instance.Id);
		}
	}
	
	private void RenderCloudSegment(Plot plot, List<double> xValues, List<double> spanAValues, List<double> spanBValues, Color fillColor, Guid instanceId)
	{
		if (xValues.Count == 0) return;
		
		// The area between SpanB and SpanA is filled. Which span is on top decides only the color,
		// chosen by the caller.
		var fillPlottable = plot.Add.FillY(xValues.ToArray(), spanBValues.ToArray(), spanAValues.ToArray());
		fillPlottable.FillColor = fillColor;
		fillPlottable.LineWidth = 0;
		fillPlottable.Axes.YAxis = plot.Axes.Right;
		
		// The fill is tracked under the instance, so Clear removes the cloud segments together
		// with the lines.
		_renderedPlottables[instanceId].Add(fillPlottable);
	}

	private int GetSeriesOrder(string seriesName, IndicatorDefinition definition)
	{
		var output = definition.Outputs.FirstOrDefault(o => o.Name == seriesName);
		// Series with no matching output definition get 999, which sorts them after every defined
		// output.
		return output?.Order ?? 999;
	}

	public void Clear(Guid instanceId, Plot plot)
	{
		if (_renderedPlottables.TryGetValue(instanceId, out var plottables))
		{
			// Remove each plottable individually
			if (plot != null)
			{
				foreach (var plottable in plottables)
				{
					plot.Remove(plottable);
				}
			}
			// Tracking entries are dropped even when plot is null. In that case the plottables are
			// not removed from any plot.
			plottables.Clear();
			_renderedPlottables.Remove(instanceId);
		}
		
		// Also clean up the oscillator axis if this was an oscillator indicator
		var oscillatorAxis = _oscillatorLayout.GetAxis(instanceId);
		// The oscillator axis is removed only when a plot is given. Otherwise the layout keeps its
		// entry.
		if (oscillatorAxis != null && plot != null)
		{
			plot.Axes.Remove(oscillatorAxis);
			_oscillatorLayout.RemoveOscillator(instanceId);
		}
		
		// Remove from indicator points tracking
		_indicatorPoints.Remove(instanceId);
		
		// Force garbage collection to clean up Plottables
		GC.Collect(0, GCCollectionMode.Optimized);
	}

	public List<IPlottable> GetPlottables(Guid instanceId)
	{
		// An unknown id gets a new empty list that isn't stored, so adding to it has no effect on
		// tracking.
		return _renderedPlottables.GetValueOrDefault(instanceId, new List<IPlottable>());
	}

	public IndicatorPoint? FindNearestPoint(double xCoord, double yCoord, double yTolerance)
	{
		IndicatorPoint? nearest = null;
		var nearestDistance = double.MaxValue;
		
		foreach (var (instanceId, points) in _indicatorPoints)
		{
			foreach (var point in points)
			{
				// Check X distance (should be exact match or very close)
				var xDistance = Math.Abs(point.Index - xCoord);
				// The point at bar i matches any x in [i - 0.5, i + 0.5].
				if (xDistance > 0.5)
					continue;
				
				// Check Y distance
				var yDistance = Math.Abs(point.Value - yCoord);
				// Only points within yTolerance count. Because the comparison is strict, the first
				// point found wins a tie.
				if (yDistance <= yTolerance && yDistance < nearestDistance)
				{
					nearestDistance = yDistance;
					nearest = point;
				}
			}
		}
		
		return nearest;
	}

	public List<IndicatorPoint> GetPointsAtIndex(int index)
	{
		var result = new List<IndicatorPoint>();
		
		foreach (var (_, points) in _indicatorPoints)
		{
			// Only the first point at the index is taken per instance, so a multi-series indicator
			// contributes a single value here.
			var point = points.FirstOrDefault(p => p.Index == index);
			if (point != null)
				result.Add(point);
		}
		
		return result;
	}

	// Helper method to parse color string to ScottPlot Color
	private static Color ParseColor(string colorName)
	{
		return ParseColorStatic(colorName);
	}

	// Helper method to parse line style string to ScottPlot LinePattern
	private static ScottPlot.LinePattern ParseLineStyle(string lineStyle)
	{
		return ParseLineStyleStatic(lineStyle);
	}

	// Static method for parsing color strings
	public static Color ParseColorStatic(string colorName)
	{
		// Matching ignores case. Any name not listed falls back to blue.
		return colorName.ToLower() switch
		{
			"red" => Colors.Red,
			"blue" => Colors.Blue,
			"green" => Colors.Green,
			"yellow" => Colors.Yellow,
			"orange" => Colors.Orange,
			"purple" => Colors.Purple,
			"cyan" => Colors.Cyan,
			"magenta" => Colors.Magenta,
			"white" => Colors.White,
			"black" => Colors.Black,
			_ => Colors.Blue
		};
	}
}
