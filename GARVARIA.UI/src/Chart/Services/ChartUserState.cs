namespace GARVARIA.UI.Chart.Services;

/// <summary>
/// What the user made of a chart's view: where it is scrolled to (anchored to a candle's time),
/// how many candles are shown, chart shift, auto-scroll, a manual price range, the zoom step and
/// the Chart Options chosen for it.
/// </summary>
public sealed class ChartUserState
{
    public long AnchorTimestampMs { get; set; }
    public int VisibleCandleCount { get; set; }
    public int ChartShiftBars { get; set; }
    public bool ChartShiftManuallySet { get; set; }
    public bool IsAutoScrollEnabled { get; set; } = true;
    public bool IsManualYScale { get; set; }
    public double MinPrice { get; set; }
    public double MaxPrice { get; set; }
    public double BarSpacing { get; set; }
    public int ZoomInStep { get; set; }
    public int ZoomBaselineVisible { get; set; }
    public GARVARIA.UI.Services.ChartOptionsState? Options { get; set; }
}
