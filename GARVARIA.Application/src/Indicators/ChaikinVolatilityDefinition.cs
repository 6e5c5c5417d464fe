/*
 * Declares the Chaikin Volatility indicator's metadata: two integer inputs, three style settings
 * and one output line. The input names "Periods" and "RateOfChange" and the output name
 * "ChaikinVolatility" are the same strings the calculator reads from InputValues and writes to
 * instance.Series. If an input name is changed on one side only, the calculator's key lookup
 * misses and it falls back to 10. If the output name is changed, the Series key no longer equals
 * the declared output.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class ChaikinVolatilityDefinition
{
    /// <summary>
    /// Each call builds a new definition with new lists.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Type equals ChaikinVolatilityCalculator.IndicatorType, and the description matches what
        // the calculator computes: the rate of change of the high-low EMA.
        return new IndicatorDefinition
        {
            Type = "ChaikinVolatility",
            DisplayName = "Chaikin Volatility",
            ShortName = "ChaikinVol",
            Description = "Measures volatility as the rate of change of the High-Low EMA over a specified period",
            Category = "Volatility",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // DefaultValue 10 equals the calculator's fallback for a missing key. With
                    // MinValue 2 here and a RateOfChange minimum of 1, the calculator's first
                    // possible value index, periods + rateOfChange - 1, is at least 2.
                    Name = "Periods",
                    DisplayName = "EMA Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 10,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "EMA smoothing periods for High-Low range",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "RateOfChange",
                    DisplayName = "Rate of Change",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 10,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Lookback periods for rate of change",
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The colour choices are plain strings, and the default "Orange" is one of the
                    // listed names.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Orange",
                    EnumTypeName = "Color",
                    EnumValues = new List<string>
                    {
                        "Red", "Blue", "Green", "Yellow", "Orange",
                        "Purple", "Cyan", "Magenta", "White", "Black"
                    },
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
                new IndicatorOutputDefinition
                {
                    // This is the same key the calculator uses for instance.Series and
                    // CachedResults.
                    Name = "ChaikinVolatility",
                    DisplayName = "Chaikin Volatility",
                    Order = 1
                }
            }
        };
    }
}
