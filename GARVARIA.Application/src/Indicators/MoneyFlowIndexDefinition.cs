/*
 * Declares the Money Flow Index settings: a period and a volume choice as inputs, four style
 * settings and one output line. MoneyFlowIndexCalculator reads "Period" under that exact name,
 * with the same fallback of 14. It keeps the period in its state, so a changed period forces a
 * full recalculation instead of extending cached results.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Money Flow Index indicator.
/// MFI is a momentum oscillator that uses price and volume to identify overbought
/// or oversold conditions. Scale is 0-100.
/// </summary>
public static class MoneyFlowIndexDefinition
{
    /// <summary>
    /// Builds a new definition each time it is called.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The 0-100 range follows from the calculator's formula. With positive flow 300 and
        // negative flow 100 the ratio is 3, so MFI is 100 - 100/4 = 75. When negative flow is
        // zero, the result is exactly 100.
        return new IndicatorDefinition
        {
            Type = "MoneyFlowIndex",
            DisplayName = "Money Flow Index",
            ShortName = "MFI",
            Description = "Money Flow Index: Volume-weighted momentum oscillator (0-100 range)",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The first Period bars are null. Each later bar sums money flow over the last
                    // Period bars, comparing each bar's typical price (H+L+C)/3 with the bar
                    // before it. A bar whose typical price equals the previous one adds to neither
                    // side.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for MFI calculation",
                    Order = 1
                },
                new()
                {
                    Name = "AppliedVolume",
                    DisplayName = "Applied Volume",
                    Type = IndicatorInputType.Enum,
                    EnumTypeName = "VolumeType",
                    EnumValues = new List<string> { "TickVolume", "RealVolume" },
                    DefaultValue = "TickVolume",
                    Description = "Volume type to use for calculation",
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // DefaultValue "DodgerBlue" is the eleventh entry of EnumValues, added beyond
                    // the ten colors the Mass Index and Median Price definitions offer.
                    Name = "MFILineColor",
                    DisplayName = "MFI Line Color",
                    Type = IndicatorInputType.Enum,
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    DefaultValue = "DodgerBlue",
                    Description = "Color of the MFI line",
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
                    Description = "Style of the MFI line",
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
                    Description = "Width of the MFI line",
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
                    // Must equal the "MFI" key the calculator uses for instance.Series and for the
                    // cached results it copies on incremental runs.
                    Name = "MFI",
                    DisplayName = "MFI",
                    Order = 1
                }
            }
        };
    }
}
