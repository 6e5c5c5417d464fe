/*
 * Describes the Force Index indicator, and its Type equals ForceIndexCalculator.IndicatorType. The
 * input names Period, MAMethod and AppliedPrice are the keys the calculator reads. Its fallbacks
 * of 13, SMA and Close match the defaults here. The calculator compares all three values with the
 * previous state before reusing cached results, so changing any of them forces a full
 * recalculation.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Force Index indicator definition
/// </summary>
public static class ForceIndexDefinition
{
    /// <summary>
    /// Creates the Force Index indicator definition
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The force on a bar is its volume times the change in applied price from the prior bar.
        // For example, volume 1000 and a close moving from 10 to 10.5 give 500. The calculator
        // checks MAMethod only for the exact text EMA, so anything else, including lowercase ema,
        // gives SMA. AppliedPrice matching is also case-sensitive, and unknown text falls back to
        // Close.
        return new IndicatorDefinition
        {
            Type = "ForceIndex",
            DisplayName = "Force Index",
            ShortName = "Force",
            Description = "Measures the power behind price movements using price and volume (Force = Volume * Price Change)",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // A period of 1 is allowed. SMA then averages a single force, and EMA has
                    // alpha 2/(1+1) = 1, so both return the raw force from index 1 on. With the
                    // default 13, the first value appears at index 13, and EMA uses alpha 2/14 ≈
                    // 0.143. If there are fewer candles than the period, every value is null.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 13,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for smoothing",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "MAMethod",
                    DisplayName = "MA Method",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "SMA",
                    EnumTypeName = "MAMethod",
                    EnumValues = new List<string> { "SMA", "EMA" },
                    Description = "Moving average method for smoothing",
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "AppliedPrice",
                    DisplayName = "Applied Price",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price data to use for calculation",
                    Order = 3
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The colour list adds DodgerBlue to the ten shared colours, which keeps this
                    // default among the EnumValues.
                    Name = "ForceIndexLineColor",
                    DisplayName = "Force Index Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DodgerBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    Description = "Color of the Force Index line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the Force Index line",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the Force Index line",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 4
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // ForceIndex is the key the calculator writes into instance.Series and
                    // CachedResults. CanCalculateIncrementally refuses to reuse a state whose
                    // cached results lack this key.
                    Name = "ForceIndex",
                    DisplayName = "Force Index",
                    Order = 1
                }
            }
        };
    }
}
