/*
 * Describes the linear regression forecast to the indicator service: type key, names, category,
 * two inputs, three styles and one output. The bootstrapper invokes the static Create by
 * reflection, and each call returns a fresh object. Its Type, input names and output name must
 * stay equal to the strings the forecast calculator uses as IndicatorType, InputValues keys and
 * Series key.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Metadata definition for Linear Regression Forecast indicator.
/// Projects the linear regression line one period ahead to forecast the next price value.
/// </summary>
public static class LinearRegressionForecastDefinition
{
    /// <summary>
    /// Sets IsOverlay true, unlike the Klinger definition, and files the indicator under Trend.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "LinearRegressionForecast",
            DisplayName = "Linear Regression Forecast",
            ShortName = "LRF",
            Description = "Projects the linear regression line one period ahead to forecast the next price value",
            Category = "Trend",
            IsOverlay = true,

            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Default 14 matches the calculator's fallback. Minimum 2 keeps every window
                    // at two or more points, so the regression denominator stays non-zero; at 2 it
                    // equals 1. The seven Source names match the calculator's switch after
                    // lower-casing, and Close, having no case of its own, is reached through the
                    // default branch.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Lookback periods for regression",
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
                },
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Cyan is the default colour; the calculator reads no style values.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Cyan",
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
                },
            },

            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // "LRF" is the Series key the calculator writes and returns; only the display
                    // name differs.
                    Name = "LRF",
                    DisplayName = "LR Forecast",
                    Order = 1
                }
            }
        };
    }
}
