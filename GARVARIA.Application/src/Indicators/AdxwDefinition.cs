/*
 * Describes the ADXW indicator to the rest of the program: an integer Period input, style choices
 * for three lines, and three named outputs. The type string matches AdxwCalculator.IndicatorType.
 * The input name "Period" and the output names "ADXW", "PDI" and "NDI" are the keys AdxwCalculator
 * reads from InputValues and writes to instance.Series. Renaming one side alone breaks the link
 * between the definition and the calculated data.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for ADXW (ADX Wilder) indicator
/// </summary>
public static class AdxwDefinition
{
    /// <summary>
    /// Builds a new definition object on each call, so a caller that changes the result does not
    /// affect later callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // IsOverlay is false here, while the Alligator definition sets it to true.
        return new IndicatorDefinition
        {
            Type = "ADXW",
            DisplayName = "ADX Wilder",
            ShortName = "ADXW",
            Description = "Average Directional Movement Index by Welles Wilder - measures trend strength using Wilder's smoothing",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The default 14 equals the fallback AdxwCalculator uses when no value is
                    // supplied. The allowed range is 1 to 500. At 1, SmoothedMA returns the
                    // current value unchanged ((prev * 0 + cur) / 1), so ADXW tracks raw DX with
                    // no smoothing.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for ADXW calculation",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The three color styles share one thirteen-name list, and each default
                    // (LightSeaGreen, YellowGreen, Wheat) is in it. AdxwCalculator reads only the
                    // Period input, so these style entries do not change any calculated value.
                    Name = "ADXWLineColor",
                    DisplayName = "ADXW Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "LightSeaGreen",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat" },
                    Description = "Color of the ADXW line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "PDILineColor",
                    DisplayName = "+DI Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "YellowGreen",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat" },
                    Description = "Color of the +DI line",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "NDILineColor",
                    DisplayName = "-DI Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Wheat",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat" },
                    Description = "Color of the -DI line",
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
                    Description = "Style of the indicator lines",
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the indicator lines",
                    Order = 5
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 6
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // Each output name is a key in instance.Series and in the state's
                    // CachedResults, and Order puts ADXW before +DI and -DI.
                    Name = "ADXW",
                    DisplayName = "ADX Wilder",
                    Order = 1
                },
                new IndicatorOutputDefinition
                {
                    Name = "PDI",
                    DisplayName = "+DI",
                    Order = 2
                },
                new IndicatorOutputDefinition
                {
                    Name = "NDI",
                    DisplayName = "-DI",
                    Order = 3
                }
            }
        };
    }
}
