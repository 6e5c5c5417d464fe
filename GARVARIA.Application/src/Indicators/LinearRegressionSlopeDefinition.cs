/*
 * Describes the slope indicator as data: its type string, two inputs, three style options and one
 * output. "Periods" and "Source" are the keys the calculator reads, with fallbacks 14 and Close if
 * absent, and "LRS" is the series key it writes. These strings must change together with the
 * calculator.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Linear Regression Slope indicator definition.
/// </summary>
public static class LinearRegressionSlopeDefinition
{
    /// <summary>
    /// A new object is built on each call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The description's sign rule holds because x grows toward the newest bar, so a positive
        // slope means the fitted line rises across the window.
        return new IndicatorDefinition
        {
            Type = "LinearRegressionSlope",
            DisplayName = "Linear Regression Slope",
            ShortName = "LRS",
            Description = "Plots the slope of the linear regression line. Positive values indicate uptrend, negative values indicate downtrend",
            Category = "Trend",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The minimum of 2 is the smallest window with a nonzero regression
                    // denominator; below that the calculator returns slope 0. Each window is
                    // summed afresh, so work per candle grows linearly with the period, up to 500
                    // here.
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
                    // Blue is the default colour; the calculator does not read any style entry.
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
                new IndicatorOutputDefinition { Name = "LRS", DisplayName = "LR Slope", Order = 1 }
            }
        };
    }
}
