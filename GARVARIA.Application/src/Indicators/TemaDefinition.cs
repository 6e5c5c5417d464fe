/*
 * Builds the descriptive metadata for the TEMA indicator: its type key, labels, category and
 * overlay flag, two inputs (period and price source), three line-style settings and one output.
 * Create puts together a new IndicatorDefinition from object and collection initializers on every
 * call, so each caller gets its own lists. Nothing here computes values; the definition only
 * declares names, defaults and bounds for other code to read.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TemaDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type and the output Name are both "TEMA". In the calculator and definition pairs shown
        // here, the calculator's IndicatorType equals the definition's Type, and its
        // instance.Series key equals the output Name.
        return new IndicatorDefinition
        {
            Type = "TEMA",
            DisplayName = "Triple Exponential Moving Average",
            ShortName = "TEMA",
            Description = "A reduced-lag moving average using triple EMA smoothing",
            Category = "Trend",
            IsOverlay = true,

            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // Period accepts 1 to 500 and defaults to 14, but these are declared bounds
                    // only: Create checks no supplied value against them. The seven Source names
                    // that follow are the ones the ExtractSourceData switches in this document
                    // recognise after lowercasing.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumValues = new List<string>
                    {
                        "Open", "High", "Low", "Close",
                        "Typical", "Weighted", "Median"
                    },
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The TEMA colour list includes DarkBlue, which is also the default. This
                    // definition adds a LineStyle choice (Solid, Dotted or Dashed) and has no
                    // IsVisible setting, unlike the other definitions here.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DarkBlue",
                    EnumValues = new List<string>
                    {
                        "Red", "Blue", "Green", "Yellow", "Orange",
                        "Purple", "Cyan", "Magenta", "White", "Black", "DarkBlue"
                    },
                    Order = 1
                },
                new()
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed" },
                    Order = 2
                },
                new()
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
                new()
                {
                    Name = "TEMA",
                    DisplayName = "TEMA",
                    Order = 1
                }
            }
        };
    }
}
