/*
 * Builds the descriptor for the MACD indicator: its type key, display texts, category, the four
 * inputs MacdCalculator reads, the style options and the three output series. Nothing here takes
 * part in the calculation itself; the calculator reads inputs by the names declared here and
 * writes series under the output names declared here.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// MACD indicator definition
/// </summary>
public static class MacdDefinition
{
    /// <summary>
    /// Each call builds a fresh definition object with its own new lists.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Type matches MacdCalculator.IndicatorType. IsOverlay is false, matching values that are
        // differences of averages rather than prices.
        return new IndicatorDefinition
        {
            Type = "MACD",
            DisplayName = "MACD",
            ShortName = "MACD",
            Description = "Moving Average Convergence Divergence - shows relationship between two moving averages",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new() 
                { 
                    // These input Names are the exact keys MacdCalculator reads from
                    // instance.InputValues, and the defaults 12, 26 and 9 equal its own fallbacks.
                    // MacdCalculator does not check the 1 to 500 limits, nor that FastLength is
                    // below SlowLength. The Source EnumValues are the names ExtractSourceData
                    // recognises after lowercasing, and its fallback is "Close", which matches the
                    // default here.
                    Name = "FastLength", 
                    DisplayName = "Fast Length", 
                    Type = IndicatorInputType.Integer, 
                    DefaultValue = 12, 
                    MinValue = 1, 
                    MaxValue = 500, 
                    Description = "Period for fast EMA",
                    Order = 1
                },
                new() 
                { 
                    Name = "SlowLength", 
                    DisplayName = "Slow Length", 
                    Type = IndicatorInputType.Integer, 
                    DefaultValue = 26, 
                    MinValue = 1, 
                    MaxValue = 500, 
                    Description = "Period for slow EMA",
                    Order = 2
                },
                new()
                { 
                    Name = "SignalLength", 
                    DisplayName = "Signal Smoothing", 
                    Type = IndicatorInputType.Integer, 
                    DefaultValue = 9, 
                    MinValue = 1, 
                    MaxValue = 500, 
                    Description = "Period for signal line",
                    Order = 3
                },
                new() 
                { 
                    Name = "Source", 
                    DisplayName = "Source", 
                    Type = IndicatorInputType.Enum, 
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price data to use for calculation",
                    Order = 4
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new() 
                { 
                    // Styles reuse IndicatorInputType for their Type, and MacdCalculator reads
                    // none of them. The three color styles offer the same ten names and differ
                    // only in their defaults.
                    Name = "MACDLineColor", 
                    DisplayName = "MACD Line Color", 
                    Type = IndicatorInputType.Enum, 
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the MACD line",
                    Order = 1
                },
                new() 
                { 
                    Name = "SignalLineColor", 
                    DisplayName = "Signal Line Color", 
                    Type = IndicatorInputType.Enum, 
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the signal line",
                    Order = 2
                },
                new() 
                { 
                    Name = "HistogramColor", 
                    DisplayName = "Histogram Color", 
                    Type = IndicatorInputType.Enum, 
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the histogram",
                    Order = 3
                },
                new()
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the indicator lines",
                    Order = 4
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the indicator lines",
                    Order = 5
                },
                new() 
                { 
                    Name = "IsVisible", 
                    DisplayName = "Visible", 
                    Type = IndicatorInputType.Boolean, 
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 6
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() 
                { 
                    // Output Names are the keys MacdCalculator writes into instance.Series and
                    // CachedResults, and Order follows the same MACD, Signal, Histogram sequence
                    // as those writes.
                    Name = "MACD", 
                    DisplayName = "MACD Line", 
                    Order = 1
                },
                new() 
                { 
                    Name = "Signal", 
                    DisplayName = "Signal Line", 
                    Order = 2
                },
                new()
                {
                    Name = "Histogram",
                    DisplayName = "Histogram",
                    Order = 3
                }
            }
        };
    }
}
