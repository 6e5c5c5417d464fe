/*
 * Registers the vertical horizontal filter's metadata: two inputs, three style options and one
 * output. The input names "Periods" and "Source" must match the keys the calculator reads, or it
 * falls back to 28 and Close. The output name matches the "VHF" series key the calculator writes.
 * IsOverlay is false here, unlike the variable moving average definition.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class VerticalHorizontalFilterDefinition
{
    /// <summary>
    /// Returns a new object on each call, so the catalogue entries are never shared between
    /// callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The calculator matches the Source choices case-insensitively and treats unknown text as
        // Close.
        return new IndicatorDefinition
        {
            Type = "VerticalHorizontalFilter",
            DisplayName = "Vertical Horizontal Filter",
            ShortName = "VHF",
            Description = "Identifies whether the market is trending or ranging. High values indicate trending; low values indicate ranging",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The default of 28 matches the calculator's fallback. With that value the
                    // first 28 output points are null.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 28,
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
                    // The default colour is Blue, whereas the variable moving average uses Green;
                    // the calculator does not read style entries.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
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
                new() { Name = "VHF", DisplayName = "VHF", Order = 1 }
            }
        };
    }
}
