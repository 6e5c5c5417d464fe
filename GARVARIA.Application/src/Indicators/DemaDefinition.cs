/*
 * Declares the DEMA overlay for the indicator catalogue: a "DEMA" type key, a period and a
 * price-source input, one output line with its own default styles, and four general style
 * settings. No calculation happens here. The values only describe what a calculator registered for
 * the "DEMA" type is expected to read and produce, and how its line is drawn on top of the price
 * chart rather than in a separate panel.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class DemaDefinition
{
    /// <summary>
    /// Returns a new instance each time, so the nested input, output and style lists are never
    /// shared between callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "DEMA",
            DisplayName = "Double Exponential Moving Average",
            ShortName = "DEMA",
            Description = "Double Exponential Moving Average - smoother and faster than EMA, calculated as 2*EMA - EMA(EMA)",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new()
            {
                new IndicatorInputDefinition
                {
                    // The minimum here is 2, while the DeMarker period allows 1; per the
                    // description this length feeds the EMA, which the formula 2*EMA - EMA(EMA)
                    // applies twice.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods for EMA calculation",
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
                    Description = "Price data to use for calculation",
                    Order = 2
                }
            },
            Outputs = new()
            {
                new IndicatorOutputDefinition
                {
                    // This output carries its own DefaultStyles, whose color, style and width
                    // repeat the defaults of the LineColor, LineStyle and LineWidth settings
                    // below. Changing one set without the other leaves the two sets of defaults
                    // disagreeing.
                    Name = "DEMA",
                    DisplayName = "DEMA",
                    Description = "Double Exponential Moving Average line",
                    Order = 1,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "DarkBlue" },
                        { "LineStyle", "Solid" },
                        { "LineWidth", 1 }
                    }
                }
            },
            Styles = new()
            {
                new IndicatorStyleDefinition
                {
                    // DarkBlue is added at the end of the common color list so the default value
                    // is among the allowed choices.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DarkBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DarkBlue" },
                    Description = "Color of the DEMA line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the DEMA line",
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
                    Description = "Width of the DEMA line",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 4
                }
            }
        };
    }
}
