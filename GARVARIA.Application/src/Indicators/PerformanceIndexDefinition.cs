/*
 * Describes the Performance Index indicator as a non-overlay Momentum study with one price-source
 * input, three line styles and a single "PI" output. PerformanceIndexCalculator reads the "Source"
 * key from InputValues and writes its series into Series under "PI", matching the names declared
 * here.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Performance Index indicator
/// </summary>
public static class PerformanceIndexDefinition
{
    /// <summary>
    /// Builds a new instance on every call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "PerformanceIndex",
            DisplayName = "Performance Index",
            ShortName = "PI",
            Description = "Measures percentage price change from the first bar of the data set",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The seven source names match, ignoring case, the branches of the
                    // calculator's ExtractSourceData. The default "Close" is also what that method
                    // uses for any unmatched value.
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Line color defaults to Green from ten named colors. Width is an integer from
                    // 1 to 10 defaulting to 1, and visibility defaults to true.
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
                new() { Name = "PI", DisplayName = "Performance", Order = 1 }
            }
        };
    }
}
