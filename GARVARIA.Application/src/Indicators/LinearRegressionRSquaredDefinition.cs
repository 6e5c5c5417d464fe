/*
 * Describes the R-squared indicator as data: its type string, inputs, style options and one
 * output. "Periods" and "Source" are the keys the calculator reads, with fallbacks 14 and Close if
 * absent. The output name "R2" matches the series key it writes; the ShortName "R²" differs from
 * that key.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression R-Squared indicator definition.
/// </summary>
public static class LinearRegressionRSquaredDefinition
{
    /// <summary>
    /// Each call returns a freshly built object.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The stated 0-to-1 range matches the calculator, which clamps below at 0 and cannot
        // exceed 1 because squared residuals are never negative.
        return new IndicatorDefinition
        {
            Type = "LinearRegressionRSquared",
            DisplayName = "Linear Regression R-Squared",
            ShortName = "R²",
            Description = "Coefficient of determination measuring how well price follows a linear trend (0=no fit, 1=perfect fit)",
            Category = "Trend",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The minimum of 2 keeps windows large enough for a fitted slope. The
                    // calculator enforces no range itself; with a one-value window SS_tot is 0, so
                    // every point would read 0.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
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
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Purple is the default colour here; the calculator does not read the style
                    // entries.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Purple",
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
                new IndicatorOutputDefinition { Name = "R2", DisplayName = "R-Squared", Order = 1 }
            }
        };
    }
}
