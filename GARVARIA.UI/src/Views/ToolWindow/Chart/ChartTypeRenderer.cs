using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GARVARIA.Domain.Models;
using GARVARIA.UI.Chart.PriceStyles;
using GARVARIA.UI.StockModels;
using ScottPlot;
using ScottPlot.DataSources;
using ScottPlot.Plottables;
using UiCandle = GARVARIA.UI.Chart.Models.Candle;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// The plottables that draw a chart's price series. CandlestickPlot is set for candle types
/// (candlestick and Heikin-Ashi) only; MainPlot is the price plottable of every type.
/// </summary>
public sealed class ChartPlotResult
{
    public CandlestickPlot? CandlestickPlot { get; init; }
    public IPlottable? MainPlot { get; init; }
    public List<IPlottable> AllPlottables { get; init; } = new();
}

/// <summary>
/// Draws the candles of a chart as the chosen ChartDisplayType on a ScottPlot Plot. Every series
/// is sequential (x = candle index) and sits on the right Y axis, as the controller's limits are.
/// </summary>
public static class ChartTypeRenderer
{
    // Price plottables made here, so RemoveOrphanedChartPlots can tell them from drawings and
    // indicators; weak, so removed plots are not kept alive.
    private static readonly ConditionalWeakTable<IPlottable, object> _chartPlots = new();

    // The OHLC list behind each candle plot, so a live update can replace its candles in place.
    private static readonly ConditionalWeakTable<CandlestickPlot, List<OHLC>> _candles = new();

    public static ChartPlotResult CreateChart(Plot plot, ChartDisplayType chartType, List<OHLCData> data, int period = 1)
    {
        var span = TimeSpan.FromMinutes(TimeframeRegistry.GetMinutes(period));
        var ohlcs = data.Select(c => new OHLC(c.Open, c.High, c.Low, c.Close, c.Time, span)).ToList();

        switch (chartType)
        {
            case ChartDisplayType.Bar:
            {
                var bars = plot.Add.OHLC(ohlcs);
                bars.Sequential = true;
                bars.RisingStyle.Color = ChartColorScheme.BarUp;
                bars.FallingStyle.Color = ChartColorScheme.BarDown;
                return Track(plot, bars, null);
            }

            case ChartDisplayType.Line:
            case ChartDisplayType.Area:
            {
                double[] xs = Enumerable.Range(0, data.Count).Select(i => (double)i).ToArray();
                double[] closes = data.Select(c => c.Close).ToArray();
                var line = plot.Add.ScatterLine(xs, closes, ChartColorScheme.LineChart);
                line.MarkerSize = 0;
                if (chartType == ChartDisplayType.Area && closes.Length > 0)
                {
                    line.FillY = true;
                    line.FillYValue = data.Min(c => c.Low);
                    line.FillYColor = ChartColorScheme.LineChart.WithAlpha(0.3);
                }
                return Track(plot, line, null);
            }

            default:
            {
                // Heikin-Ashi uses the StockChart's Heikin-Ashi math on the same candles.
                if (chartType == ChartDisplayType.HeikinAshi)
                {
                    var source = data.Select(c => new UiCandle(c.Time.Ticks, c.Open, c.High, c.Low, c.Close, c.Volume)).ToList();
                    ohlcs = HeikinAshiCalculator.Calculate(source)
                        .Select(c => new OHLC(c.Open, c.High, c.Low, c.Close, new DateTime(c.Time), span))
                        .ToList();
                }

                var candles = new CandlestickPlot(new OHLCSourceList(ohlcs)) { Sequential = true };
                candles.RisingFillStyle.Color = ChartColorScheme.CandleBullBody;
                candles.RisingLineStyle.Color = ChartColorScheme.CandleBullWick;
                candles.FallingFillStyle.Color = ChartColorScheme.CandleBearBody;
                candles.FallingLineStyle.Color = ChartColorScheme.CandleBearWick;
                plot.Add.Plottable(candles);
                _candles.AddOrUpdate(candles, ohlcs);
                return Track(plot, candles, candles);
            }
        }
    }

    /// <summary>
    /// Removes every price plottable made by CreateChart that is still on the plot and uses the
    /// given Y axis; drawings and indicators stay.
    /// </summary>
    public static void RemoveOrphanedChartPlots(Plot plot, IYAxis yAxis)
    {
        foreach (var plottable in plot.GetPlottables().ToList())
        {
            if (_chartPlots.TryGetValue(plottable, out _) && plottable.Axes.YAxis == yAxis)
                plot.Remove(plottable);
        }
    }

    /// <summary>
    /// The candles drawn by a candle plot made by CreateChart; changing the list changes the plot.
    /// </summary>
    public static List<OHLC> GetCandles(this CandlestickPlot candlestickPlot)
        => _candles.TryGetValue(candlestickPlot, out var list) ? list : new List<OHLC>();

    public static void ReplaceAll(this List<OHLC> candles, IEnumerable<OHLC> items)
    {
        var copy = items.ToList();
        candles.Clear();
        candles.AddRange(copy);
    }

    private static ChartPlotResult Track(Plot plot, IPlottable main, CandlestickPlot? candlestickPlot)
    {
        main.Axes.YAxis = plot.Axes.Right;
        _chartPlots.AddOrUpdate(main, true);
        return new ChartPlotResult
        {
            CandlestickPlot = candlestickPlot,
            MainPlot = main,
            AllPlottables = new List<IPlottable> { main },
        };
    }
}
