using System.Collections.Generic;
using Avalonia.Controls;
using GARVARIA.Domain.Models;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// The time-axis strip under the main chart and its oscillator panes: a plot that shows only the
/// bottom axis, on the main chart's horizontal range, with each bar index labelled by its candle
/// time.
/// </summary>
public class SharedAxisControl : UserControl
{
    private readonly AvaPlot _plot = new() { Height = 28 };
    private AvaPlot? _mainChart;
    private List<OHLCData> _chartData = new();

    public SharedAxisControl()
    {
        var plot = _plot.Plot;
        ChartColorScheme.ApplyToPlot(plot);
        plot.HideGrid();
        plot.Axes.Top.IsVisible = false;
        // The side axes stay in the layout without ticks, so that YAxisWidthManager can give
        // them the main chart's widths and the time labels sit under the bars they name.
        plot.Axes.Left.SetTicks(System.Array.Empty<double>(), System.Array.Empty<string>());
        plot.Axes.Right.SetTicks(System.Array.Empty<double>(), System.Array.Empty<string>());
        plot.Axes.Right.IsVisible = true;
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic
        {
            LabelFormatter = FormatTime
        };
        _plot.UserInputProcessor.Disable();
        Content = _plot;
    }

    public AvaPlot GetPlot() => _plot;

    /// <summary>Takes the candles whose times label the axis (bar index = list index).</summary>
    public void UpdateChartData(List<OHLCData> chartData)
    {
        _chartData = chartData ?? new List<OHLCData>();
        _plot.Refresh();
    }

    /// <summary>Puts the strip on the main chart and its candles.</summary>
    public void SyncWithMainChart(AvaPlot mainChart, List<OHLCData> chartData)
    {
        _mainChart = mainChart;
        UpdateChartData(chartData);
    }

    /// <summary>Copies the main chart's horizontal range onto the strip.</summary>
    public void SyncAxisLimits()
    {
        if (_mainChart == null)
            return;

        var main = _mainChart.Plot.Axes.GetLimits(_mainChart.Plot.Axes.Bottom, _mainChart.Plot.Axes.Right);
        lock (_plot.Plot.Sync)
            _plot.Plot.Axes.SetLimitsX(main.Left, main.Right);
        _plot.Refresh();
    }

    private string FormatTime(double x)
    {
        var data = _chartData;
        var index = (int)System.Math.Round(x);
        if (index < 0 || index >= data.Count)
            return string.Empty;

        var time = data[index].Time;
        // As the crosshair's time label: H1 and longer bars by date, shorter ones by date and time.
        var hourly = data.Count > 1 && (data[1].Time - data[0].Time).TotalMinutes >= 60;
        return hourly ? time.ToString("dd MMM yyyy") : time.ToString("dd MMM HH:mm");
    }
}
