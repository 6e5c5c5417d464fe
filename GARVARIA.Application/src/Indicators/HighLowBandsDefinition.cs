/*
 * Describes the High Low Bands indicator: one numeric input, three band outputs and five style
 * settings. The input name Periods and its default of 10 are what HighLowBandsCalculator reads,
 * and the output names Top, Middle and Bottom match the series keys it stores, so renaming either
 * side breaks the match. The Type string equals the calculator's IndicatorType.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class HighLowBandsDefinition
{
    public static IndicatorDefinition Create()
    {
        // The triangular weighting named in the Description comes from the calculator's two
        // stacked half-period averages.
        return new IndicatorDefinition
        {
            Type = "HighLowBands",
            DisplayName = "High Low Bands",
            ShortName = "HLB",
            Description = "Triangular moving average bands plotted around highs and lows to identify support and resistance levels",
            Category = "Trend",
            IsOverlay = true,
            
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Within the bounds of 2 to 500, the calculator's halfPeriod is at least 1. At
                    // 2 it is exactly 1, so the bands equal each bar's high, low and their
                    // midpoint, starting from the second candle.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Number,
                    DefaultValue = 10,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods",
                    Order = 1
                }
            },
            
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Each band has its own colour setting, with defaults of green for top, orange
                    // for middle and red for bottom. LineWidth and IsVisible are single settings
                    // for the whole indicator.
                    Name = "TopLineColor",
                    DisplayName = "Top Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "MiddleLineColor",
                    DisplayName = "Middle Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Orange",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "BottomLineColor",
                    DisplayName = "Bottom Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Number,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Order = 5
                }
            },
            
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // These outputs carry no Description or DefaultStyles, and their Order values
                    // 1 to 3 run from the top band to the bottom band.
                    Name = "Top",
                    DisplayName = "Top Band",
                    Order = 1
                },
                new IndicatorOutputDefinition
                {
                    Name = "Middle",
                    DisplayName = "Middle Band",
                    Order = 2
                },
                new IndicatorOutputDefinition
                {
                    Name = "Bottom",
                    DisplayName = "Bottom Band",
                    Order = 3
                }
            }
        };
    }
}
