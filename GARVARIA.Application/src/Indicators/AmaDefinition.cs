/*
 * Describes the AMA indicator: five inputs, four style settings and one output. The input names,
 * their defaults and the output name are the exact strings and fallbacks AmaCalculator uses, so a
 * change here needs a matching change there.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Adaptive Moving Average (AMA) indicator
/// </summary>
public static class AmaDefinition
{
    /// <summary>
    /// Builds a new definition object on every call, so one caller's edits don't reach another's
    /// copy.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "AMA",
            DisplayName = "Adaptive Moving Average",
            ShortName = "AMA",
            Description = "Adaptive Moving Average - adjusts sensitivity based on market volatility",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // AmaCalculator reads these values without checking them against MinValue or
                    // MaxValue. Its fallbacks equal these defaults: 10, 2, 30, 0 and Open. A
                    // positive ShiftAMA moves values later in time and a negative one earlier,
                    // leaving nulls at the vacated end. The seven Source names are exactly the
                    // PriceSource cases ExtractPrices handles, and Enum.Parse must accept them.
                    Name = "PeriodAMA",
                    DisplayName = "AMA Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 10,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for AMA calculation",
                    Order = 1
                },
                new()
                {
                    Name = "FastPeriodEMA",
                    DisplayName = "Fast EMA Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 100,
                    Description = "Fast EMA period for smoothing constant",
                    Order = 2
                },
                new()
                {
                    Name = "SlowPeriodEMA",
                    DisplayName = "Slow EMA Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 30,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Slow EMA period for smoothing constant",
                    Order = 3
                },
                new()
                {
                    Name = "ShiftAMA",
                    DisplayName = "AMA Shift",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 0,
                    MinValue = -100,
                    MaxValue = 100,
                    Description = "Horizontal shift in bars",
                    Order = 4
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Open",
                    EnumTypeName = "PriceSource",
                    EnumValues = new() { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price data to use for calculation",
                    Order = 5
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // No style name here is read by AmaCalculator. Only the input names and the
                    // output name AMA link this definition to the calculation.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the AMA line",
                    Order = 1
                },
                new()
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new() { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the AMA line",
                    Order = 2
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the AMA line",
                    Order = 3
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 4
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "AMA", DisplayName = "AMA", Order = 1 }
            }
        };
    }
}
