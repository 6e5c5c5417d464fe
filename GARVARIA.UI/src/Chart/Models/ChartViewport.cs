/*
 * Holds the visible window of the chart: a range of candle indices, a price range and the
 * horizontal pixel spacing per candle. It converts between prices or indices and pixel
 * coordinates. The property setters raise ViewportChanged only when a value really changes.
 * SetPriceRangeSilent, SetBarSpacingSilent and AutoScale write the fields directly and raise
 * nothing. Y runs downward, so MaxPrice maps to 0 and MinPrice to chartHeight.
 */
using System.Collections.Generic;

namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// 图表视口，描述当前可见区域的价格与时间范围。
/// </summary>
public class ChartViewport
{
    private double _barSpacing = 10;
    private double _maxPrice;
    private double _minPrice;

    /// <summary>
    /// 可见价格下限。
    /// </summary>
    public double MinPrice
    {
        get => _minPrice;
        set
        {
            // Changes smaller than 1e-7 are ignored, so rounding noise does not fire
            // ViewportChanged.
            if (Math.Abs(_minPrice - value) < 1e-7)
                return;
            _minPrice = value;
            OnViewportChanged();
        }
    }

    /// <summary>
    /// 可见价格上限。
    /// </summary>
    public double MaxPrice
    {
        get => _maxPrice;
        set
        {
            if (Math.Abs(_maxPrice - value) < 1e-7)
                return;
            _maxPrice = value;
            OnViewportChanged();
        }
    }

    private int _startIndex;
    /// <summary>可见区域起始索引。</summary>
    public int StartIndex
    {
        get => _startIndex;
        set { if (_startIndex != value) { _startIndex = value; OnViewportChanged(); } }
    }

    private int _endIndex;
    /// <summary>可见区域结束索引。</summary>
    public int EndIndex
    {
        get => _endIndex;
        set { if (_endIndex != value) { _endIndex = value; OnViewportChanged(); } }
    }

    /// <summary>
    /// K线间距（像素）。
    /// <para>同时决定柱体宽度和间距。</para>
    /// </summary>
    public double BarSpacing
    {
        get => _barSpacing;
        set
        {
            // The value is clamped to the range MinBarSpacing to MaxBarSpacing before the
            // comparison, so with the defaults setting 100 stores 50. A change of 0.01 px or less
            // is dropped without an event.
            value = Math.Clamp(value, MinBarSpacing, MaxBarSpacing);
            if (Math.Abs(_barSpacing - value) > 0.01)
            {
                _barSpacing = value;
                OnViewportChanged();
            }
        }
    }

    /// <summary>最小间距（像素）。</summary>
    public double MinBarSpacing { get; set; } = 0.5;
    /// <summary>最大间距（像素）。</summary>
    public double MaxBarSpacing { get; set; } = 50;

    /// <summary>可见K线数量。</summary>
    public int VisibleCandleCount => EndIndex - StartIndex;
    /// <summary>价格范围。</summary>
    public double PriceRange => MaxPrice - MinPrice;

    public event EventHandler? ViewportChanged;

    /// <summary>
    /// Sets both indices with at most one event; setting StartIndex and EndIndex one after the
    /// other can fire twice.
    /// </summary>
    public void SetVisibleRange(int startIndex, int endIndex)
    {
        if (_startIndex == startIndex && _endIndex == endIndex)
            return;
        _startIndex = startIndex;
        _endIndex = endIndex;
        OnViewportChanged();
    }

    /// <summary>
    /// Writes both bounds with no change check and no event.
    /// </summary>
    public void SetPriceRangeSilent(double min, double max)
    {
        _minPrice = min;
        _maxPrice = max;
    }

    protected virtual void OnViewportChanged()
    {
        ViewportChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>将视口自动适配到指定K线序列的可见范围。</summary>
    public void AutoScale(IReadOnlyList<Candle> candles, double padding = 0.05)
    {
        if (candles.Count == 0)
            return;

        // The window is clamped to the candle list, and EndIndex is exclusive, matching the loop
        // below.
        int start = Math.Max(0, StartIndex);
        int end = Math.Min(candles.Count, EndIndex);

        if (start >= end)
            return;

        double min = double.MaxValue;
        double max = double.MinValue;

        for (int i = start; i < end; i++)
        {
            var c = candles[i];
            if (c.Low < min) min = c.Low;
            if (c.High > max) max = c.High;
        }

        double range = max - min;
        // A flat window is widened to 1% of the price so the scale has a span. Example: every
        // candle at 100 gives range 1, and padding 0.05 then gives 99.95 to 100.05. With a max of
        // 0 the range stays 0, and PriceToY then centres every price.
        if (range < 0.0001) range = max * 0.01;

        // Padding is a fraction of the range added on both sides. It is written straight to the
        // fields, so no event fires.
        _minPrice = min - range * padding;
        _maxPrice = max + range * padding;
    }

    /// <summary>价格 → Y 坐标（顶部=MaxPrice, 底部=MinPrice）。</summary>
    public double PriceToY(double price, double chartHeight)
    {
        // A near-zero price span would mean dividing by almost zero, so every price is placed at
        // mid-height instead.
        if (Math.Abs(PriceRange) < 1e-5)
            return chartHeight / 2;
        // Example: prices 100 to 200 on a height of 400 put price 150 at ratio 0.5 and y 200, and
        // price 200 at y 0.
        double ratio = (price - MinPrice) / PriceRange;
        return chartHeight - ratio * chartHeight;
    }

    /// <summary>Y 坐标 → 价格。</summary>
    public double YToPrice(double y, double chartHeight)
    {
        // Below one pixel of height there is no usable scale, so the lower price bound is
        // returned; otherwise this inverts PriceToY.
        if (chartHeight < 1)
            return MinPrice;
        double ratio = 1 - y / chartHeight;
        return MinPrice + ratio * PriceRange;
    }

    /// <summary>K线索引 → X 坐标（柱体左边到右的间距中心）。</summary>
    public double IndexToX(int index, double chartWidth, double yScaleWidth = 0)
    {
        // x depends only on the offset from StartIndex and on BarSpacing, which puts each candle
        // in the middle of its slot. Example: spacing 10 and StartIndex 50 put index 50 at x 5 and
        // index 52 at x 25.
        return (index - StartIndex) * BarSpacing + BarSpacing / 2;
    }

    /// <summary>X 坐标 → K线索引。</summary>
    public int XToIndex(double x, double chartWidth, double yScaleWidth)
    {
        // The cast truncates toward zero, so any x inside a slot maps to that slot's candle.
        // Example: spacing 10, StartIndex 50 and x 27 give 52. An x between -10 and 0 also
        // truncates to StartIndex.
        double raw = x / BarSpacing;
        return (int)raw + StartIndex;
    }

    /// <summary>
    /// 静默设置间距，不触发 ViewportChanged 事件。
    /// 调用方需手动调用 OnViewportChanged() 来通知。
    /// </summary>
    public void SetBarSpacingSilent(double value)
    {
        // Same clamping as the BarSpacing setter, but with no change threshold and no event.
        _barSpacing = Math.Clamp(value, MinBarSpacing, MaxBarSpacing);
    }
}
