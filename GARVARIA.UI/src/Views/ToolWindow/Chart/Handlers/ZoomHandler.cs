/*
 * Controls the visible axis ranges of a chart: step zoom in and out around the center, a reset
 * that autoscales and then fits the last candles, and a toggle for a square-zoom axis rule. Step
 * zooms work on the bottom X axis and the right Y axis, and a reset works on the default axes.
 * Every change except the square-zoom toggle runs under the plot's sync lock and refreshes
 * afterwards. AutoScaleEnabled records whether the view was last set by a reset (true) or by a
 * manual zoom (false); callers can also set it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.AxisRules;
using GARVARIA.Domain.Models;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class ZoomHandler
{
    /// <summary>
    /// Smallest X span, in X-axis units, that zooming in may reach.
    /// </summary>
    private const double MIN_HORIZONTAL_SPAN_CANDLES = 10;
    private readonly IChartToolbarBridge _bridge;

    public ZoomHandler(IChartToolbarBridge bridge)
    {
        _bridge = bridge;
    }

    public bool AutoScaleEnabled { get; private set; } = true;

    public int PeriodMinutes { get; set; } = 1;

    private double MinHorizontalSpan => MIN_HORIZONTAL_SPAN_CANDLES;

    public void ZoomIn(AvaPlot? avaPlot)
    {
        if (avaPlot == null) return;

        lock (avaPlot.Plot.Sync)
        {
            var plot = avaPlot.Plot;
            var xAxis = plot.Axes.Bottom;
            var yAxis = plot.Axes.Right;
            var axisLimits = plot.Axes.GetLimits(xAxis, yAxis);
            // Returns without a refresh if either span is empty or inverted.
            if (axisLimits.HorizontalSpan <= 0 || axisLimits.VerticalSpan <= 0) return;
            // A view already at or below the minimum width is not zoomed further.
            if (axisLimits.HorizontalSpan <= MinHorizontalSpan) return;

            var centerX = axisLimits.HorizontalCenter;
            var centerY = axisLimits.VerticalCenter;
            // Half-widths after shrinking each span to 80%; 1.25 in ZoomOut is its inverse, so one
            // zoom in followed by one zoom out gives back the same spans.
            var newWidth = axisLimits.HorizontalSpan * 0.8 / 2;
            var newHeight = axisLimits.VerticalSpan * 0.8 / 2;

            // Example: a span of 12 would become 9.6, below 10, so the half-width is set to 5 and
            // the new span is exactly 10.
            if (newWidth * 2 < MinHorizontalSpan)
                newWidth = MinHorizontalSpan / 2;

            plot.Axes.SetLimits(
                centerX - newWidth, centerX + newWidth,
                centerY - newHeight, centerY + newHeight,
                xAxis, yAxis);
            AutoScaleEnabled = false;
        }

        avaPlot.Refresh();
    }

    public void ZoomOut(AvaPlot? avaPlot)
    {
        if (avaPlot == null) return;

        lock (avaPlot.Plot.Sync)
        {
            var plot = avaPlot.Plot;
            var xAxis = plot.Axes.Bottom;
            var yAxis = plot.Axes.Right;
            var axisLimits = plot.Axes.GetLimits(xAxis, yAxis);
            if (axisLimits.HorizontalSpan <= 0) return;

            var centerX = axisLimits.HorizontalCenter;
            var newWidth = axisLimits.HorizontalSpan * 1.25 / 2;
            // With no vertical span only the X range is widened, so a flat Y range is left alone.
            var hasVertical = axisLimits.VerticalSpan > 0;
            var centerY = hasVertical ? axisLimits.VerticalCenter : 0;
            var newHeight = hasVertical ? axisLimits.VerticalSpan * 1.25 / 2 : 0;

            if (hasVertical)
                plot.Axes.SetLimits(
                    centerX - newWidth, centerX + newWidth,
                    centerY - newHeight, centerY + newHeight,
                    xAxis, yAxis);
            else
                plot.Axes.SetLimitsX(centerX - newWidth, centerX + newWidth, xAxis);
            AutoScaleEnabled = false;
        }

        avaPlot.Refresh();
    }

    public void ZoomReset(AvaPlot? avaPlot, List<OHLCData>? chartData, int fitToLastCandles = 100)
    {
        if (avaPlot == null) return;

        lock (avaPlot.Plot.Sync)
        {
            var plot = avaPlot.Plot;

            try
            {
                // Clearing the rules also removes a square-zoom rule set by EnableSquareZoom.
                plot.Axes.Rules.Clear();
                plot.Axes.AutoScale();

                // The autoscale is kept as the final view when there is no data.
                if (chartData is { Count: > 0 }) FitToLastCandles(avaPlot, chartData, fitToLastCandles);

                AutoScaleEnabled = true;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        avaPlot.Refresh();
    }

    public void FitToLastCandles(AvaPlot avaPlot, List<OHLCData> chartData, int candleCount)
    {
        if (chartData.Count == 0) return;

        lock (avaPlot.Plot.Sync)
        {
            // Number of candles actually shown: the requested count, capped at the data length.
            var start = Math.Min(candleCount, chartData.Count);
            var selectedData = chartData.Skip(chartData.Count - start).ToList();

            // Example: lows down to 90 and highs up to 110 give padding 3, so Y spans 87 to 113;
            // equal highs and lows give zero padding.
            var minLow = selectedData.Min(c => c.Low);
            var maxHigh = selectedData.Max(c => c.High);
            var padding = (maxHigh - minLow) * 0.15;

            // X limits are in candle-index units: with 250 candles and a count of 100 the range is
            // 150 to 251, leaving one unit of space past the last candle.
            var left = chartData.Count - start;
            var right = chartData.Count + 1;

            // No refresh here; callers such as ZoomReset refresh after the lock is released.
            avaPlot.Plot.Axes.SetLimits(left, right, minLow - padding, maxHigh + padding);
        }
    }

    public void EnableSquareZoom(AvaPlot? avaPlot)
    {
        if (avaPlot == null) return;

        // Pairs the bottom axis with the left axis, not the right axis that the step zooms use.
        var squareZoomRule = new SquareZoomOut(avaPlot.Plot.Axes.Bottom, avaPlot.Plot.Axes.Left);
        // Clearing first means this rule becomes the only active axis rule.
        avaPlot.Plot.Axes.Rules.Clear();
        avaPlot.Plot.Axes.Rules.Add(squareZoomRule);
        avaPlot.Refresh();
    }

    public void DisableSquareZoom(AvaPlot? avaPlot)
    {
        if (avaPlot == null) return;

        avaPlot.Plot.Axes.Rules.Clear();
        avaPlot.Refresh();
    }

    public void SetAutoScaleEnabled(bool enabled)
    {
        AutoScaleEnabled = enabled;
    }
}
