using System;
using System.Collections.Generic;
using GARVARIA.Domain.Models;
using ScottPlot;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Converts between the chart's X axis (bar index) and bar time, over the bars the chart shows.
/// Fractions between two bars are interpolated; points left of the first or right of the last
/// bar are carried on at the spacing of the bars at that end.
/// </summary>
public class CoordinateConverter(List<OHLCData> bars)
{
    private readonly List<OHLCData> _bars = bars;

    public (DateTime? Time, double Price) IndexToTime(Coordinates point)
    {
        if (_bars.Count == 0)
            return (null, point.Y);
        if (_bars.Count == 1)
            return (_bars[0].Time, point.Y);

        int i = (int)Math.Floor(point.X);
        i = Math.Clamp(i, 0, _bars.Count - 2);
        var step = _bars[i + 1].Time - _bars[i].Time;
        return (_bars[i].Time + step * (point.X - i), point.Y);
    }

    public Coordinates TimeToIndex(DateTime time, double price)
    {
        if (_bars.Count < 2)
            return new Coordinates(0, price);

        int i;
        if (time <= _bars[0].Time)
            i = 0;
        else if (time >= _bars[^1].Time)
            i = _bars.Count - 2;
        else
        {
            // The last bar that starts at or before the time.
            int lo = 0, hi = _bars.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_bars[mid].Time <= time) lo = mid; else hi = mid - 1;
            }
            i = Math.Min(lo, _bars.Count - 2);
        }

        var step = (_bars[i + 1].Time - _bars[i].Time).Ticks;
        double x = step == 0 ? i : i + (double)(time - _bars[i].Time).Ticks / step;
        return new Coordinates(x, price);
    }
}
