/*
 * Describes the intercept indicator as data for the calculator with the same type string: two
 * inputs, three style options and one output. "Periods" and "Source" are the keys the calculator
 * reads, and "LRI" is the series key it writes. If an input is renamed on one side only, the
 * calculator silently uses its fallbacks of 14 and Close.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression Intercept indicator definition.
/// </summary>
public static class LinearRegressionInterceptDefinition
{
    /// <summary>
    /// Builds a new definition object on every call; nothing is cached.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The calculator's switch matches the Source choices case-insensitively; "Close" has no
        // arm of its own and is served by the fallback.
        return new IndicatorDefinition
        {
            Type = "LinearRegressionIntercept",
            DisplayName = "Linear Regression Intercept",
            ShortName = "LRI",
            Description = "Plots the y-intercept of the linear regression line over the specified period",
            Category = "Trend",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The default of 14 equals the calculator's own fallback. A minimum of 2 is
                    // the smallest window whose regression denominator is nonzero; the calculator
                    // does not check this range itself.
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
                    // The calculator reads no style entry; only the default colour sets this
                    // definition apart from the other regression indicators.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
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
                new IndicatorOutputDefinition { Name = "LRI", DisplayName = "LR Intercept", Order = 1 }
            }
        };
    }
}
