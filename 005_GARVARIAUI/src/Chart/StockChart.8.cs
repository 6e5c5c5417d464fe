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
    static StockChart()
    {
        // The properties are registered in the static constructor so they exist before any
        // instance reads them.
        CandlesProperty = AvaloniaProperty.Register<StockChart, ObservableCollection<Candle>>("Candles");
        ChartThemeProperty = AvaloniaProperty.Register<StockChart, ChartTheme>("ChartTheme");
        SymbolProperty = AvaloniaProperty.Register<StockChart, string>("Symbol", "EURUSD");
        PriceStyleProperty = AvaloniaProperty.Register<StockChart, PriceStyle>("PriceStyle", Models.PriceStyle.Standard);
        SeriesTypeProperty = AvaloniaProperty.Register<StockChart, SeriesType>("SeriesType", Models.SeriesType.Candle);
        OhlcInfoTextProperty = AvaloniaProperty.Register<StockChart, string>("OhlcInfoText", "");
        AskPriceProperty = AvaloniaProperty.Register<StockChart, double>("AskPrice", 0d);
        IntervalProperty = AvaloniaProperty.Register<StockChart, string>("Interval", "1m");
        ShowXAxisProperty = AvaloniaProperty.Register<StockChart, bool>("ShowXAxis", true);
        ShowGridProperty = AvaloniaProperty.Register<StockChart, bool>("ShowGrid", true);
        PriceDigitsProperty = AvaloniaProperty.Register<StockChart, int>("PriceDigits", 2);
        IsWaitingUpdateProperty = AvaloniaProperty.Register<StockChart, bool>("IsWaitingUpdate", false);
        IsNoAccessProperty = AvaloniaProperty.Register<StockChart, bool>("IsNoAccess", false);
    }

    private IReadOnlyList<Candle> GetCandles()
    {
        return this.Candles;
    }

    private void Viewport_ViewportChanged(object? sender, EventArgs e)
    {
        // Viewport changes made during rendering are not forwarded. This avoids a redraw and
        // ViewportChanged loop.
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
        // An index outside the candles gives an empty label, not an exception.
        if (idx < 0 || idx >= Candles.Count) return string.Empty;
        return FormatDateTime(Candles[idx].Time);
    }

    private string GetYAxisString(double v)
    {
        // A value of exactly zero returns a fixed sample string instead of a formatted price.
        if (v == 0) return "99999.99";
        else return FormatPrice(v);
    }
}
