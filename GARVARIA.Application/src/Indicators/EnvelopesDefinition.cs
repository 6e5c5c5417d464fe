/*
 * Describes the Envelopes indicator, and its Type equals EnvelopesCalculator.IndicatorType. The
 * four input names are the keys that calculator reads from InputValues. Its fallbacks (Period 14,
 * Deviation 0.1, SMA, Close) equal the defaults declared here, so an instance with missing inputs
 * computes the same bands as one holding the defaults. The two output names are the keys the
 * calculator writes into instance.Series.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Defines Envelopes indicator
/// Envelopes create upper and lower bands at a fixed percentage above/below a moving average
/// </summary>
public static class EnvelopesDefinition
{
    /// <summary>
    /// Creates an Envelopes indicator definition
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // IsOverlay is true. Each band value is the moving average scaled by a percentage, so the
        // bands lie on the price scale. The calculator upper-cases Method and Source before
        // matching, so their case does not matter. Text it does not recognise falls back to SMA
        // and Close.
        return new IndicatorDefinition
        {
            Type = "Envelopes",
            DisplayName = "Envelopes",
            ShortName = "Env",
            Description = "Envelopes - bands around a moving average at a specified percentage deviation",
            Category = "Volatility",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The minimum period is 2. The calculator leaves bars before index period-1
                    // empty, so with the default 14 the first band value appears at index 13. A
                    // bar whose moving average is exactly 0 is also left empty. Deviation is a
                    // percent, and the calculator divides it by 100. With the default 0.1 and an
                    // MA of 100, the bands are 100.1 and 99.9. The maximum of 10 gives 110 and 90.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods for moving average calculation",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Deviation",
                    DisplayName = "Deviation (%)",
                    Type = IndicatorInputType.Double,
                    DefaultValue = 0.1,
                    MinValue = 0.001,
                    MaxValue = 10.0,
                    Description = "Percentage deviation for upper and lower bands",
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "Method",
                    DisplayName = "MA Method",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "SMA",
                    EnumTypeName = "MAMethod",
                    EnumValues = new List<string> { "SMA", "EMA", "SMMA", "LWMA" },
                    Description = "Moving average calculation method",
                    Order = 3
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
                    Order = 4
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // Upper and Lower are the keys the calculator stores in instance.Series and in
                    // the cached state. Calculate returns only Upper, so the Lower band has to be
                    // read from the series. The per-output default colours, Blue and Red, agree
                    // with the defaults of the two colour styles below.
                    Name = "Upper",
                    DisplayName = "Upper Band",
                    Description = "Upper envelope band",
                    Order = 1,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        ["LineColor"] = "Blue",
                        ["LineStyle"] = "Solid",
                        ["LineWidth"] = 1
                    }
                },
                new IndicatorOutputDefinition
                {
                    Name = "Lower",
                    DisplayName = "Lower Band",
                    Description = "Lower envelope band",
                    Order = 2,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        ["LineColor"] = "Red",
                        ["LineStyle"] = "Solid",
                        ["LineWidth"] = 1
                    }
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Colour is set separately for each band, while line style, width and
                    // visibility apply to both lines. Each enum default is one of its own
                    // EnumValues.
                    Name = "UpperLineColor",
                    DisplayName = "Upper Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the upper band",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LowerLineColor",
                    DisplayName = "Lower Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the lower band",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the band lines",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the band lines",
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 5
                }
            }
        };
    }
}
