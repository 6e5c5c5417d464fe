/*
 * Describes the Chande Momentum Oscillator to the indicator system: a Periods integer input, a
 * Source choice among seven price types, three line styles and one output. The names "Periods",
 * "Source" and "CMO" are the keys the calculator reads from InputValues and writes into
 * instance.Series. The seven source names map, ignoring case, onto the branches of the
 * calculator's ExtractSourceData.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class ChandeMomentumOscillatorDefinition
{
    /// <summary>
    /// Each call builds a fresh definition with new lists.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The -100 to +100 range holds because the calculator divides (up - down) by (up + down),
        // and that ratio's absolute value cannot exceed 1.
        return new IndicatorDefinition
        {
            Type = "ChandeMomentumOscillator",
            DisplayName = "Chande Momentum Oscillator",
            ShortName = "CMO",
            Description = "Momentum oscillator that measures the difference between the sum of gains and losses over a period, scaled to -100 to +100",
            Category = "Momentum",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The default 14 equals the calculator's fallback for a missing key. The
                    // minimum of 2 means each window covers at least two price changes.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price source",
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Purple is the default line colour and appears among the listed values.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Purple",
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
                    // The output name matches the key "CMO" used for both Series and
                    // CachedResults.
                    Name = "CMO",
                    DisplayName = "CMO",
                    Order = 1
                }
            }
        };
    }
}
