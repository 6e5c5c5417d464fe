/*
 * Declares the Momentum indicator's settings: a lookback period and a price source as inputs, four
 * style settings and one output line. MomentumCalculator reads "Period" and "AppliedPrice" by
 * these exact names and keeps both in its state. It reuses cached results only while both are
 * unchanged, so any edit to either input forces a full recalculation.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Momentum indicator.
/// Measures the rate of price change over a specified period.
/// Value = Current Price / Price N periods ago * 100
/// </summary>
public static class MomentumDefinition
{
    public static IndicatorDefinition Create()
    {
        // Values are ratios times 100, so a price equal to the one Period bars back gives 100, and
        // a close of 110 against 100 fourteen bars earlier gives 110. Each AppliedPrice option has
        // a case in the calculator's price switch. Typical is (H+L+C)/3, Weighted is (H+L+2C)/4,
        // and an unrecognised value falls back to Close.
        return new IndicatorDefinition
        {
            Type = "Momentum",
            DisplayName = "Momentum",
            ShortName = "Mom",
            Description = "Measures the rate of change in price over a specified period (Current Price / Past Price * 100)",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The calculator's own fallback of 14 matches this DefaultValue. The first
                    // Period bars are left null, and with the minimum of 1 each value compares a
                    // bar with the one just before it.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for Momentum calculation",
                    Order = 1
                },
                new()
                {
                    Name = "AppliedPrice",
                    DisplayName = "Applied Price",
                    Type = IndicatorInputType.Enum,
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    DefaultValue = "Close",
                    Description = "Price data to use for calculation",
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Of the four definitions here, only this one and the Money Flow Index one add
                    // "DodgerBlue" to the color list, which makes it valid as the default.
                    Name = "MomentumLineColor",
                    DisplayName = "Momentum Line Color",
                    Type = IndicatorInputType.Enum,
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    DefaultValue = "DodgerBlue",
                    Description = "Color of the Momentum line",
                    Order = 1
                },
                new()
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    DefaultValue = "Solid",
                    Description = "Style of the Momentum line",
                    Order = 2
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the Momentum line",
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
                new()
                {
                    // Matches the "Momentum" key used both for instance.Series and for the cached
                    // results that incremental runs copy and extend.
                    Name = "Momentum",
                    DisplayName = "Momentum",
                    Order = 1
                }
            }
        };
    }
}
