using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Keeps the left and right axis widths of the main chart, the shared time axis and every
/// oscillator pane equal, so that their data areas line up under each other.
/// </summary>
public class YAxisWidthManager
{
    private readonly List<AvaPlot> _oscillatorCharts = new();
    private AvaPlot? _mainChart;
    private SharedAxisControl? _sharedAxis;

    public void SetMainChart(AvaPlot mainChart)
    {
        _mainChart = mainChart;
        ReapplyAllYAxisWidths();
    }

    public void SetSharedAxis(SharedAxisControl sharedAxis)
    {
        _sharedAxis = sharedAxis;
        ReapplyAllYAxisWidths();
    }

    public void AddOscillatorChart(AvaPlot oscillatorChart)
    {
        if (!_oscillatorCharts.Contains(oscillatorChart))
            _oscillatorCharts.Add(oscillatorChart);
        ReapplyAllYAxisWidths();
    }

    public void RemoveOscillatorChart(AvaPlot oscillatorChart)
    {
        // The panes that stay keep the widths they have until the next reapply.
        _oscillatorCharts.Remove(oscillatorChart);
        ReapplyAllYAxisWidths();
    }

    /// <summary>
    /// Measures the left and right axes of every plot with its current ticks and gives each plot
    /// the widest of them, so a price axis with more digits widens the others too.
    /// </summary>
    public void ReapplyAllYAxisWidths()
    {
        var plots = GetPlots().ToList();
        if (plots.Count == 0)
            return;

        var left = MeasureWidest(plots, p => p.Axes.Left);
        var right = MeasureWidest(plots, p => p.Axes.Right);

        foreach (var avaPlot in plots)
        {
            bool changed;
            lock (avaPlot.Plot.Sync)
            {
                changed = FixWidth(avaPlot.Plot.Axes.Left, left) | FixWidth(avaPlot.Plot.Axes.Right, right);
            }
            // Only a plot whose layout moved is drawn again.
            if (changed)
                avaPlot.Refresh();
        }
    }

    public void Clear()
    {
        _mainChart = null;
        _sharedAxis = null;
        _oscillatorCharts.Clear();
    }

    private IEnumerable<AvaPlot> GetPlots()
    {
        if (_mainChart != null)
            yield return _mainChart;
        if (_sharedAxis?.GetPlot() is { } shared)
            yield return shared;
        foreach (var oscillator in _oscillatorCharts)
            yield return oscillator;
    }

    private static float MeasureWidest(List<AvaPlot> plots, System.Func<Plot, IAxis> axisOf)
    {
        float widest = 0;
        using var paint = Paint.NewDisposablePaint();
        foreach (var avaPlot in plots)
        {
            lock (avaPlot.Plot.Sync)
            {
                var axis = axisOf(avaPlot.Plot);
                if (!axis.IsVisible)
                    continue;
                // The fixed width of the last pass is taken off while measuring, so the axis
                // reports what its own labels need and the widths can shrink again.
                var (min, max) = (axis.MinimumSize, axis.MaximumSize);
                axis.MinimumSize = 0;
                axis.MaximumSize = float.MaxValue;
                widest = System.Math.Max(widest, axis.Measure(paint));
                (axis.MinimumSize, axis.MaximumSize) = (min, max);
            }
        }
        return widest;
    }

    private static bool FixWidth(IAxis axis, float width)
    {
        if (axis.MinimumSize == width && axis.MaximumSize == width)
            return false;
        axis.MinimumSize = width;
        axis.MaximumSize = width;
        return true;
    }
}
