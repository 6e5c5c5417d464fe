/*
 * Describes the Ultimate Oscillator with three integer cycle inputs, three style options and one
 * "UO" output. The Type, the input names and the output name are the strings
 * UltimateOscillatorCalculator uses for its IndicatorType, its InputValues keys and its Series
 * key, so they have to change together. Category Momentum and IsOverlay false group it with TRIX.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class UltimateOscillatorDefinition
{
    /// <summary>
    /// Nothing here requires Cycle1 &lt; Cycle2 &lt; Cycle3. The calculator takes the largest as
    /// its warm-up and gives Cycle1 the heaviest weight whatever the values.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "UltimateOscillator",
            DisplayName = "Ultimate Oscillator",
            ShortName = "UO",
            Description = "Multi-timeframe momentum oscillator combining three different time periods to reduce false signals",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Defaults 7, 14 and 28 match the calculator's fallbacks. The minimum of 1
                    // keeps every window at least one bar long, and with all three at 500 the
                    // first 500 bars come out null.
                    Name = "Cycle1",
                    DisplayName = "Cycle 1",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 7,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Cycle2",
                    DisplayName = "Cycle 2",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "Cycle3",
                    DisplayName = "Cycle 3",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 28,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 3
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The calculator reads none of these styles; they describe only the line, with
                    // blue as the default colour.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition { Name = "UO", DisplayName = "Ultimate Oscillator", Order = 1 }
            }
        };
    }
}
