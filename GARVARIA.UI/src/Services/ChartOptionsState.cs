/*
 * A plain property bag with no logic: every value starts at its type default except ChartType,
 * which starts as "Candlesticks".
 */
namespace GARVARIA.UI.Services;

/// <summary>
/// A chart's Properties dialog settings as saved (colors as "#AARRGGBB"/"#RRGGBB" text).
/// </summary>
public sealed class ChartOptionsState
{
    /// <summary>
    /// Stored as free text, not an enum, so any string is kept as it is without a check.
    /// </summary>
    public string ChartType { get; set; } = "Candlesticks";
    public bool ChartOnForeground { get; set; }

    public bool ChartShift { get; set; }
    public bool ChartAutoScroll { get; set; }
    public bool ScaleFixOneToOne { get; set; }
    /// <summary>
    /// Nothing here ties FixedMinimum and FixedMaximum to ScaleFix or keeps the minimum below the
    /// maximum; any doubles are accepted.
    /// </summary>
    public bool ScaleFix { get; set; }
    public double FixedMinimum { get; set; }
    public double FixedMaximum { get; set; }
    public bool ScalePointsPerBar { get; set; }
    /// <summary>
    /// Defaults to 0 and is not range-checked here.
    /// </summary>
    public double PointsPerBar { get; set; }

    public bool ShowTicker { get; set; }
    public bool ShowOHLC { get; set; }
    public bool ShowQuickTradingButtons { get; set; }
    public bool ShowBidPriceLine { get; set; }
    public bool ShowAskPriceLine { get; set; }
    public bool ShowLastPriceLine { get; set; }
    public bool ShowPeriodSeparators { get; set; }
    public bool ShowGrid { get; set; }
    public bool ShowTickVolumes { get; set; }
    public bool ShowRealVolumes { get; set; }
    public bool ShowObjectDescriptions { get; set; }
    public bool ShowTradeLevels { get; set; }
    public bool ShowTradeHistory { get; set; }

    /// <summary>
    /// Not bounded here; an index outside the scheme list is kept exactly as stored.
    /// </summary>
    public int SelectedSchemeIndex { get; set; }
    /// <summary>
    /// The color strings are only carried and never parsed here; null means no color was saved, and
    /// malformed text is kept unchanged.
    /// </summary>
    public string? BackgroundColor { get; set; }
    public string? ForegroundColor { get; set; }
    public string? GridColor { get; set; }
    public string? BarUpColor { get; set; }
    public string? BarDownColor { get; set; }
    public string? BullCandleColor { get; set; }
    public string? BearCandleColor { get; set; }
    public string? WickColor { get; set; }
    public string? LineChartColor { get; set; }
    public string? VolumesColor { get; set; }
    public string? ScaleLineColor { get; set; }
    public string? CrosshairColor { get; set; }
    public string? CrosshairLabelBackground { get; set; }
    public string? BidPriceLineColor { get; set; }
    public string? AskPriceLineColor { get; set; }
    public string? LastPriceLineColor { get; set; }
    public string? StopLevelsColor { get; set; }
}
