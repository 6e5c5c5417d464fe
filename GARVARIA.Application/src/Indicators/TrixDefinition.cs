/*
 * Builds the metadata for TRIX: identity, category, two inputs, three line styles and one output.
 * The Type, the input names and the output name are the strings TrixCalculator uses as its
 * IndicatorType, its InputValues keys and its Series key, so renaming only one side breaks the
 * link.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// TRIX Indicator Definition
/// </summary>
public static class TrixDefinition
{
    /// <summary>
    /// Each call builds a new definition object with its own lists.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "TRIX",
            DisplayName = "Triple Exponential Average",
            ShortName = "TRIX",
            Description = "Shows the rate of change of a triple exponential moving average",
            Category = "Momentum",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Default 14 matches the calculator's fallback, and at the minimum of 1 the
                    // calculator's warm-up, 3 * (period - 1), drops to zero. The Source options
                    // below are matched by the calculator after lowercasing, so each one reaches
                    // its own branch.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // TrixCalculator reads none of these styles; they only describe how the line
                    // may be drawn, defaulting to a solid red line one unit wide.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed" },
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 3
                }
            },

            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // The output name is the key the calculator writes its values under in
                    // instance.Series.
                    Name = "TRIX",
                    DisplayName = "TRIX",
                    Order = 1
                }
            }
        };
    }
}
