/*
 * Declares the Chaikin Oscillator: two EMA length inputs, four display styles and one output named
 * "CHO". ChaikinOscillatorCalculator reads "FastLength" and "SlowLength" with the same defaults of
 * 3 and 10. It subtracts a slow EMA of the cumulative accumulation/distribution sum from a fast
 * EMA of that sum and writes the difference under "CHO".
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Provides the indicator definition for Chaikin Oscillator (CHO)
/// </summary>
public static class ChaikinOscillatorDefinition
{
    /// <summary>
    /// Creates the indicator definition
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "ChaikinOscillator",
            DisplayName = "Chaikin Oscillator",
            ShortName = "CHO",
            Description = "Measures the momentum of the Accumulation Distribution Line using the MACD formula",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Each length sets an EMA weight of 2 / (length + 1); the defaults give 0.5
                    // for fast and about 0.18 for slow. Only SlowLength sets the warm-up. With 10,
                    // the first 9 values are null, and index 9 is 0, where both EMAs are seeded
                    // with the cumulative value. Each later candle gets fast minus slow. Changing
                    // either length makes the calculator discard its cached state, because it
                    // compares both stored lengths before it extends earlier results.
                    Name = "FastLength",
                    DisplayName = "Fast Length",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 3,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Period for fast EMA",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "SlowLength",
                    DisplayName = "Slow Length",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 10,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Period for slow EMA",
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The style names are specific to this indicator, such as "CHOLineColor". The
                    // color list holds the same ten names as the other definitions here.
                    Name = "CHOLineColor",
                    DisplayName = "CHO Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the Chaikin Oscillator line",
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
                    Description = "Style of the CHO line",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the CHO line",
                    Order = 3
                },
                new IndicatorStyleDefinition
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
                new IndicatorOutputDefinition
                {
                    // "CHO" is the key the calculator uses for instance.Series and for its cached
                    // results. Only the display name differs from this key.
                    Name = "CHO",
                    DisplayName = "Chaikin Oscillator",
                    Order = 1
                }
            }
        };
    }
}
