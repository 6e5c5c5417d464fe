/*
 * Draws a live preview of the chart settings onto the PreviewCanvas control by clearing it and
 * rebuilding every shape from the current ChartOptionsViewModel. RedrawPreview takes candles from
 * the view model, or the built-in sample set when there are none, fits their price range to the
 * canvas height and keeps a 52-pixel strip on the right for the price scale. It then adds the
 * grid, axis, chosen series style, bid/ask/last lines, stop and target levels, and scale labels,
 * in that order, so later shapes paint over earlier ones. All geometry comes from the canvas
 * Bounds, so the canvas must already be measured and the DataContext must be the view model.
 */
namespace GARVARIA.UI.Chart;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

public partial class ChartOptionsWindow : Window
{

    private void RedrawPreview()
    {
        // Silently does nothing if the XAML has no canvas with this name or the DataContext is not
        // the view model.
        if (this.FindControl<Canvas>("PreviewCanvas") is not { } canvas) return;
        if (this.DataContext is not ChartOptionsViewModel vm) return;
        // Clears first so each redraw replaces the previous shapes instead of piling new ones on
        // top.
        canvas.Children.Clear();
        var cw = canvas.Bounds.Width;
        var ch = canvas.Bounds.Height;
        // Bounds are zero before the first layout pass, so nothing can be placed yet.
        if (cw <= 0 || ch <= 0) return;

        // Price scale occupies the right portion of the canvas
        const double scaleW = 52;
        var chartW = cw - scaleW;
        if (chartW <= 0) return;

        // Falls back to the sample candles when the view model list is null or empty. Either way
        // the result is an array of (O, H, L, C) tuples.
        var candles = vm.PreviewCandles is { Count: > 0 }
            ? vm.PreviewCandles.Select(c => (O: c.Open, H: c.High, L: c.Low, C: c.Close)).ToArray()
            : SampleCandles;

        var n = candles.Length;
        var high = candles.Max(c => c.H);
        var low = candles.Min(c => c.L);
        // Five percent headroom above and below, with a floor of 0.0005. Sample data: high 0.7215,
        // low 0.7152, range 0.0063, 5% is 0.000315, so pad is 0.0005.
        var pad = Math.Max((high - low) * 0.05, 0.0005);
        var minPrice = low - pad;
        var maxPrice = high + pad;
        var priceRange = maxPrice - minPrice;
        // Keeps PriceToY from dividing by zero.
        if (priceRange <= 0) priceRange = 0.001;

        // Splits the plot width into n + 1 slots and centres candle i at (i + 1) * barSlot +
        // barSlot / 2. Example: chartW 300 and n 29 give barSlot 10, so the first centre is 15 and
        // the last is 295, half a slot inside the axis. The body width is 6.5, never below 3
        // pixels.
        var barSlot = chartW / (n + 1);
        var candleW = Math.Max(3, barSlot * 0.65);
        var wickW = 1.0;

        // Grid lines
        if (vm.ShowGrid)
        {
            var gridBrush = new SolidColorBrush(vm.GridColor, 1);
            // One horizontal line per roughly 25 pixels, at least 2 divisions. With ch 200 there
            // are 8 divisions, so lines fall at y 25 to 175. Starting at 1 and stopping before
            // hLines leaves the top and bottom edges without lines.
            var hLines = Math.Max(2, (int)(ch / 25));
            for (var i = 1; i < hLines; i++)
            {
                var y = ch * i / hLines;
                canvas.Children.Add(new Line { StartPoint = new(0, y), EndPoint = new(chartW, y), Stroke = gridBrush, StrokeThickness = 0.5 });
            }
            var vLines = Math.Max(2, (int)(chartW / 50));
            for (var i = 1; i < vLines; i++)
            {
                var x = chartW * i / vLines;
                canvas.Children.Add(new Line { StartPoint = new(x, 0), EndPoint = new(x, ch), Stroke = gridBrush, StrokeThickness = 0.5 });
            }
        }

        // Chart frame/axis line
        var axisBrush = new SolidColorBrush(vm.ForegroundColor, 1);
        // The vertical line between the plot and the price scale uses the grid colour, not
        // axisBrush.
        canvas.Children.Add(new Line { StartPoint = new(chartW, 0), EndPoint = new(chartW, ch), Stroke = new SolidColorBrush(vm.GridColor, 1), StrokeThickness = 1 });

        // Price to canvas Y helper
        double PriceToY(double p) => ch - ((p - minPrice) / priceRange * ch);

        // Chart series
        if (vm.IsLineChart)
        {
            var lineBrush = new SolidColorBrush(vm.LineChartColor, 1);
            // Joins each close to the previous one. Segment i runs from the centre of candle i - 1
            // to the centre of candle i, using the same x formula as the bars.
            for (var i = 1; i < n; i++)
            {
                var x1 = (i * barSlot) + (barSlot / 2);
                var x2 = ((i + 1) * barSlot) + (barSlot / 2);
                var y1 = PriceToY(candles[i - 1].C);
                var y2 = PriceToY(candles[i].C);
                canvas.Children.Add(new Line { StartPoint = new(x1, y1), EndPoint = new(x2, y2), Stroke = lineBrush, StrokeThickness = 1.5 });
            }
        }
        else if (vm.IsAreaChart)
        {
            var areaBrush = new SolidColorBrush(vm.LineChartColor, 1);
            // The area fill is the line colour at alpha 60 of 255, so grid lines stay visible
            // through it.
            var fillBrush = new SolidColorBrush(Color.FromArgb(60, vm.LineChartColor.R, vm.LineChartColor.G, vm.LineChartColor.B), 1);
            var fill = new Polygon { Fill = fillBrush };
            // Line on top
            var line = new Polyline { Stroke = areaBrush, StrokeThickness = 1.5 };
            var linePoints = new AvaloniaList<Point>();
            var fillPoints = new AvaloniaList<Point>();
            // Start from bottom-left corner
            fillPoints.Add(new Point(barSlot + (barSlot / 2), ch));
            for (var i = 0; i < n; i++)
            {
                var x = ((i + 1) * barSlot) + (barSlot / 2);
                var y = PriceToY(candles[i].C);
                linePoints.Add(new Point(x, y));
                fillPoints.Add(new Point(x, y));
            }
            // Close the polygon at the bottom-right
            fillPoints.Add(new Point(n * barSlot + (barSlot / 2), ch));
            line.Points = linePoints;
            fill.Points = fillPoints;
            // The fill is added before the line so the line is painted over it.
            canvas.Children.Add(fill);
            canvas.Children.Add(line);
        }
        else
        {
            // Bar or Candlesticks
            var plotCandles = candles;
            if (vm.IsHeikinAshi)
            {
                // Heikin Ashi candles: close is the average of the raw OHLC, open is the midpoint
                // of the previous HA open and close, and high and low are widened to include both.
                // The first candle seeds open from (O + C) / 2 of the raw candle.
                plotCandles = new (double O, double H, double L, double C)[n];
                var prevOpen = (candles[0].O + candles[0].C) / 2;
                var prevClose = (candles[0].O + candles[0].H + candles[0].L + candles[0].C) / 4;
                plotCandles[0] = (prevOpen, candles[0].H, candles[0].L, prevClose);
                for (var i = 1; i < n; i++)
                {
                    var raw = candles[i];
                    var haClose = (raw.O + raw.H + raw.L + raw.C) / 4;
                    var haOpen = (prevOpen + prevClose) / 2;
                    var haHigh = Math.Max(raw.H, Math.Max(haOpen, haClose));
                    var haLow = Math.Min(raw.L, Math.Min(haOpen, haClose));
                    plotCandles[i] = (haOpen, haHigh, haLow, haClose);
                    prevOpen = haOpen;
                    prevClose = haClose;
                }
                // Recompute price range for HA
                minPrice = plotCandles.Min(c => c.L) - pad;
                // The smoothed candles can extend beyond the raw range, so the vertical scale is
                // refitted. The earlier pad is reused and the range is floored at 0.001.
                maxPrice = plotCandles.Max(c => c.H) + pad;
                priceRange = Math.Max(0.001, maxPrice - minPrice);
            }
            // Replacing candles makes lastClose below the smoothed close when Heikin Ashi is on.
            // high and low still hold the raw extremes, which the spread and trade levels use.
            candles = plotCandles;

            for (var i = 0; i < n; i++)
            {
                var c = plotCandles[i];
                // A candle whose close equals its open counts as up.
                var isUp = c.C >= c.O;
                var x = ((i + 1) * barSlot) + (barSlot / 2);
                var yHigh = PriceToY(c.H);
                var yLow = PriceToY(c.L);
                var yOpen = PriceToY(c.O);
                var yClose = PriceToY(c.C);
                var barColor = isUp ? vm.BarUpColor : vm.BarDownColor;
                var barBrush = new SolidColorBrush(barColor, 1);

                if (vm.IsCandlesticks)
                {
                    // Wick
                    canvas.Children.Add(new Line { StartPoint = new(x, yHigh), EndPoint = new(x, yLow), Stroke = barBrush, StrokeThickness = wickW });
                    // Body
                    var bodyTop = Math.Min(yOpen, yClose);
                    // At least 1 pixel tall so a candle with open equal to close still shows a
                    // body.
                    var bodyH = Math.Max(1, Math.Abs(yOpen - yClose));
                    var candleFill = new SolidColorBrush(isUp ? vm.BullCandleColor : vm.BearCandleColor, 1);
                    var candleStroke = new SolidColorBrush(isUp ? vm.BarUpColor : vm.BarDownColor, 1);
                    var body = new Rectangle { Width = candleW, Height = bodyH, Fill = candleFill, Stroke = candleStroke, StrokeThickness = 1 };
                    Canvas.SetLeft(body, x - (candleW / 2));
                    Canvas.SetTop(body, bodyTop);
                    canvas.Children.Add(body);
                }
                else
                {
                    // Bar (OHLC bar)
                    // High-Low vertical line
                    canvas.Children.Add(new Line { StartPoint = new(x, yHigh), EndPoint = new(x, yLow), Stroke = barBrush, StrokeThickness = 1 });
                    // Open tick (left)
                    canvas.Children.Add(new Line { StartPoint = new(x - (candleW / 2), yOpen), EndPoint = new(x, yOpen), Stroke = barBrush, StrokeThickness = 1 });
                    // Close tick (right)
                    canvas.Children.Add(new Line { StartPoint = new(x, yClose), EndPoint = new(x + (candleW / 2), yClose), Stroke = barBrush, StrokeThickness = 1 });
                }
            }
        }

        // Decimal places are clamped to 2 to 6. For example, 5 gives "F5" and 0.72153. Formatting
        // with the invariant culture always uses a point as the decimal separator.
        var fmt = $"F{Math.Clamp(vm.PreviewDigits, 2, 6)}";

        // Spread simulation computed early so price lines can reference these
        var previewSpread = (high - low) * 0.02;
        // Uses the last plotted close as the simulated bid. The simulated spread is 2 percent of
        // the raw high-low range, for example 0.000126 for a range of 0.0063.
        var lastClose = candles[^1].C;

        // Bid price line
        if (vm.ShowBidPriceLine)
        {
            var bidY = PriceToY(lastClose);
            var bidBrush = new SolidColorBrush(vm.BidPriceLineColor, 1);
            canvas.Children.Add(new Line { StartPoint = new(0, bidY), EndPoint = new(chartW, bidY), Stroke = bidBrush, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 4, 2 } });
            var bidTag = new Border { Background = bidBrush, CornerRadius = new CornerRadius(2), Padding = new Thickness(3, 1), Child = new TextBlock { Text = lastClose.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture), FontSize = 7, Foreground = Brushes.White } };
            Canvas.SetLeft(bidTag, chartW + 1);
            // The tag sits on the price scale just right of the axis, raised 7 pixels to centre it
            // roughly on the line.
            Canvas.SetTop(bidTag, bidY - 7);
            canvas.Children.Add(bidTag);
        }

        // Ask price line
        var askPrice = lastClose + previewSpread;
        if (vm.ShowAskPriceLine)
        {
            var askY = PriceToY(askPrice);
            var askBrush = new SolidColorBrush(vm.AskPriceLineColor, 1);
            canvas.Children.Add(new Line { StartPoint = new(0, askY), EndPoint = new(chartW, askY), Stroke = askBrush, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 4, 2 } });
            var askTag = new Border { Background = askBrush, CornerRadius = new CornerRadius(2), Padding = new Thickness(3, 1), Child = new TextBlock { Text = askPrice.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture), FontSize = 7, Foreground = Brushes.White } };
            Canvas.SetLeft(askTag, chartW + 1);
            Canvas.SetTop(askTag, askY - 7);
            canvas.Children.Add(askTag);
        }

        // Last price line
        if (vm.ShowLastPriceLine)
        {
            // The last-price line is placed half a spread below the bid and uses a longer dash
            // pattern so it can be told apart from the bid and ask lines.
            var lastPriceY = PriceToY(lastClose - previewSpread * 0.5);
            var lastBrush = new SolidColorBrush(vm.LastPriceLineColor, 1);
            canvas.Children.Add(new Line { StartPoint = new(0, lastPriceY), EndPoint = new(chartW, lastPriceY), Stroke = lastBrush, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 6, 3 } });
        }

        // Trade levels (SL/TP)
        if (vm.ShowTradeLevels)
        {
            // The stop level is 25 percent of the raw range below the last close and the target 30
            // percent above it. The target uses a fixed colour rather than a view-model setting.
            var slPrice = lastClose - (high - low) * 0.25;
            var tpPrice = lastClose + (high - low) * 0.30;
            var slBrush = new SolidColorBrush(vm.StopLevelsColor, 1);
            var tpBrush = new SolidColorBrush(Color.Parse("#26A69A"), 1);

            var slY = PriceToY(slPrice);
            // Level lines start 30 percent into the plot so their labels sit at the left end of
            // the line, 10 pixels above it.
            canvas.Children.Add(new Line { StartPoint = new(chartW * 0.3, slY), EndPoint = new(chartW, slY), Stroke = slBrush, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 2, 2 } });
            var slLabel = new TextBlock { Text = $"SL {slPrice.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture)}", FontSize = 6, Foreground = slBrush };
            Canvas.SetLeft(slLabel, chartW * 0.3);
            Canvas.SetTop(slLabel, slY - 10);
            canvas.Children.Add(slLabel);

            var tpY = PriceToY(tpPrice);
            canvas.Children.Add(new Line { StartPoint = new(chartW * 0.3, tpY), EndPoint = new(chartW, tpY), Stroke = tpBrush, StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 2, 2 } });
            var tpLabel = new TextBlock { Text = $"TP {tpPrice.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture)}", FontSize = 6, Foreground = tpBrush };
            Canvas.SetLeft(tpLabel, chartW * 0.3);
            Canvas.SetTop(tpLabel, tpY - 10);
            canvas.Children.Add(tpLabel);
        }

        // Price scale labels
        const double labelStep = 20;
        // One label per roughly 20 pixels, at least 2 divisions, spread evenly from minPrice to
        // maxPrice. With ch 200 there are 10 divisions and 11 candidate prices.
        var yLabels = Math.Max(2, (int)(ch / labelStep));
        var priceFmt = $"F{Math.Clamp(vm.PreviewDigits, 2, 6)}";
        for (var i = 0; i <= yLabels; i++)
        {
            var price = minPrice + (priceRange * i / yLabels);
            var y = PriceToY(price);
            // Skips labels within 4 pixels of the top or bottom edge. That always includes the end
            // prices, which map to exactly 0 and ch, so their text is not cut off.
            if (y < 4 || y > ch - 4) continue;
            canvas.Children.Add(new Line { StartPoint = new(chartW, y), EndPoint = new(chartW + 3, y), Stroke = axisBrush, StrokeThickness = 0.5 });
            var label = new TextBlock { Text = price.ToString(priceFmt, System.Globalization.CultureInfo.InvariantCulture), FontSize = 7, Foreground = axisBrush };
            Canvas.SetLeft(label, chartW + 4);
            Canvas.SetTop(label, y - 5);
            canvas.Children.Add(label);
        }

    }
}
