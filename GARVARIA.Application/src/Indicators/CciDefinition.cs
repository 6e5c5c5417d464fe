/*
 * Describes the CCI indicator to the rest of the program: its identity, one numeric input, display
 * styles and one output series. The input and output names match the keys CciCalculator uses. It
 * reads "Length" from the instance's input values with the same default of 20, and it writes its
 * series under "CCI". Create builds a new definition object on every call, so a caller that
 * changes the returned lists does not affect later calls.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Provides the indicator definition for Commodity Channel Index (CCI)
/// </summary>
public static class CciDefinition
{
    /// <summary>
    /// Creates the indicator definition
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Type, ShortName and the output name are all "CCI". These match
        // CciCalculator.IndicatorType and the key the calculator writes its series under.
        return new IndicatorDefinition
        {
            Type = "CCI",
            DisplayName = "Commodity Channel Index",
            ShortName = "CCI",
            Description = "Momentum oscillator that measures deviation from typical price",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The range 1 to 500 bounds the window CciCalculator sums over. At the minimum
                    // of 1 the window holds only the current typical price, so the SMA equals that
                    // price and the mean deviation is 0. The calculator then returns 0 for every
                    // candle. With the default of 20, the first 19 values are null and the first
                    // CCI value appears at index 19. Changing Length forces a full recalculation,
                    // because the incremental path requires the stored "Length" to match.
                    Name = "Length",
                    DisplayName = "Length",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 20,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for CCI calculation",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Each color style offers the same ten named colors. The upper and lower band
                    // styles name the +100 and -100 levels in their descriptions, but
                    // CciCalculator computes no band series, and "CCI" is the only declared
                    // output.
                    Name = "CCILineColor",
                    DisplayName = "CCI Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Cyan",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the CCI line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "UpperBandColor",
                    DisplayName = "Upper Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the upper band (+100 level)",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LowerBandColor",
                    DisplayName = "Lower Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the lower band (-100 level)",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the CCI line",
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the CCI line",
                    Order = 5
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 6
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // This name must stay "CCI". CciCalculator stores its results in
                    // instance.Series and in its cached state under this key, and its incremental
                    // check looks up the cache by it.
                    Name = "CCI",
                    DisplayName = "CCI",
                    Order = 1
                }
            }
        };
    }
}
