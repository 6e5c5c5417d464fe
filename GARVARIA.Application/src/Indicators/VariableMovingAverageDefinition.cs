/*
 * Describes the variable moving average to the indicator catalogue: two inputs, three style
 * options and one output. The input names must stay identical to the keys the calculator reads,
 * "Periods" and "Source". Otherwise the calculator quietly uses its own defaults of 14 and Close.
 * The output name matches the "VMA" series key the calculator writes.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class VariableMovingAverageDefinition
{
    /// <summary>
    /// Builds a new definition on every call, so a caller can modify the returned object without
    /// affecting later calls.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The calculator lower-cases the Source choice before matching it, so these names work in
        // any case. Any other text is treated as Close.
        return new IndicatorDefinition
        {
            Type = "VariableMovingAverage",
            DisplayName = "Variable Moving Average",
            ShortName = "VMA",
            Description = "An adaptive moving average that adjusts its speed based on market efficiency ratio (trending vs. sideways)",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The default of 14 equals the calculator's own fallback. The declared minimum
                    // of 2 is the smallest window that compares more than one step.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Order = 1
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The calculator does not read style entries; they only describe how the line
                    // is drawn.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "VMA", DisplayName = "VMA", Order = 1 }
            }
        };
    }
}
