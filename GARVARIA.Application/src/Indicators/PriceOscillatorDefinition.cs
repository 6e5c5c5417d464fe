/*
 * Describes the Price Oscillator as a non-overlay Momentum study with two integer cycle inputs, a
 * price-source input, three line styles and one "PO" output. PriceOscillatorCalculator reads
 * ShortCycle, LongCycle and Source by these exact names and writes its series under "PO". Its
 * fallback values of 10, 35 and Close match the defaults declared here.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Price Oscillator indicator
/// </summary>
public static class PriceOscillatorDefinition
{
    /// <summary>
    /// Builds a new definition on each call, so a caller may modify the result without affecting
    /// later calls.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "PriceOscillator",
            DisplayName = "Price Oscillator",
            ShortName = "PO",
            Description = "Difference between short and long EMA, showing momentum direction and divergence",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // Both cycles share the range 1 to 500, and nothing here requires ShortCycle
                    // to be below LongCycle. The calculator uses LongCycle alone to decide how
                    // many leading points are null, so with the defaults of 10 and 35 the first 34
                    // outputs are empty.
                    Name = "ShortCycle",
                    DisplayName = "Short Cycle",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 10,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new()
                {
                    Name = "LongCycle",
                    DisplayName = "Long Cycle",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 35,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 2
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 3
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Blue is the default of ten color names. Width runs from 1 to 10 and defaults
                    // to 1, and visibility defaults to true.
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
                new() { Name = "PO", DisplayName = "Price Oscillator", Order = 1 }
            }
        };
    }
}
