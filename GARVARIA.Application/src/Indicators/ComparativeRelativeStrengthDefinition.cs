/*
 * Declares the Comparative Relative Strength indicator: one Source input, three line styles and
 * one output named "CRS". The strings "Source" and "CRS" are the keys the calculator reads from
 * InputValues and writes to instance.Series. The seven listed source names map,
 * case-insensitively, onto the calculator's price extraction, and any other value falls back to
 * Close.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class ComparativeRelativeStrengthDefinition
{
    /// <summary>
    /// Each call builds a new definition with new lists.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The calculator's base value is the first candle's price from the same chosen source, so
        // the output line starts at 100.
        return new IndicatorDefinition
        {
            Type = "ComparativeRelativeStrength",
            DisplayName = "Comparative Relative Strength",
            ShortName = "CRS",
            Description = "Compares the relative performance of a security against a base value, expressed as a percentage",
            Category = "Momentum",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The default Close equals the calculator's fallback for a missing or null
                    // Source.
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price source",
                    Order = 1
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Blue is the default line colour and is taken from the listed values.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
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
                    // This is the same key the calculator uses for its Series entry and its cached
                    // result.
                    Name = "CRS",
                    DisplayName = "CRS",
                    Order = 1
                }
            }
        };
    }
}
