/*
 * Describes the price volume trend indicator: its identity, its volume category, the one Source
 * input the calculator reads, its line styles and the PVT output series.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class PriceVolumeTrendDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type equals the calculator's IndicatorType, and the Source input and PVT output names
        // match the keys the calculator reads and writes. Close is the default in both places.
        // There is no period input because the total accumulates over every candle supplied.
        return new IndicatorDefinition
        {
            Type = "PriceVolumeTrend",
            DisplayName = "Price Volume Trend",
            ShortName = "PVT",
            Description = "Cumulative indicator combining price change and volume to show the relationship between price and volume",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
        {
            new() { Name = "Source", DisplayName = "Source", Type = IndicatorInputType.Enum, DefaultValue = "Close", EnumTypeName = "PriceSource", EnumValues = new() { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" }, Order = 1 },
        },
            Styles = new List<IndicatorStyleDefinition>
        {
            new() { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Cyan", EnumTypeName = "Color", EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 1 },
            new() { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
            new() { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 },
        },
            Outputs = new List<IndicatorOutputDefinition>
        {
            new() { Name = "PVT", DisplayName = "PVT", Order = 1 }
        }
        };
    }
}
