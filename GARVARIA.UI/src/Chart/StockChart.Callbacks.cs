/*
 * Forwards viewport and alert-drag events to the chart's public events and supplies axis label
 * text. X labels come from the candle times and are empty outside the candle range.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

/// <summary>
/// High-performance stock/candlestick chart control inspired by TradingView
/// </summary>
public partial class StockChart : Control
{

    private IReadOnlyList<Candle> GetCandles()
    {
        return this.Candles;
    }

    private void Viewport_ViewportChanged(object? sender, EventArgs e)
    {
        // Skips notifying while _isRendering is set. Otherwise it queues a throttled redraw and
        // raises ViewportChanged with the new index and price bounds.
        if (!_isRendering)
        {
            ThrottledInvalidateVisual();
            ViewportChanged?.Invoke(_viewport.StartIndex, _viewport.EndIndex, _viewport.MinPrice, _viewport.MaxPrice);
        }
    }

    private void OnAlertLineDragCompleted(ulong alertId, double newPrice)
    {
        AlertLineDragCompleted?.Invoke(alertId, newPrice);
    }

    private string GetXAxisString(int idx)
    {
        if (idx < 0 || idx >= Candles.Count) return string.Empty;
        return FormatDateTime(Candles[idx].Time);
    }

    private string GetYAxisString(double v)
    {
        if (v == 0) return "99999.99";
        else return FormatPrice(v);
    }
}
