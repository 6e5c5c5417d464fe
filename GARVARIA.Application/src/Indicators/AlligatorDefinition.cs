/*
 * Describes the Alligator to the rest of the program: three period inputs with matching shift
 * inputs, line colors, width and visibility, and three outputs. The type string matches
 * AlligatorCalculator.IndicatorType. JawPeriod, TeethPeriod and LipsPeriod are the input keys the
 * calculator reads. Jaw, Teeth and Lips are the series keys it writes.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Bill Williams Alligator indicator
/// </summary>
public static class AlligatorDefinition
{
    /// <summary>
    /// Builds a new definition object on each call, so a caller that changes the result does not
    /// affect later callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // IsOverlay is true here, while the ADXW definition sets it to false.
        return new IndicatorDefinition
        {
            Type = "Alligator",
            DisplayName = "Alligator",
            ShortName = "Alligator",
            Description = "Bill Williams' Alligator - Three smoothed moving averages (Jaw, Teeth, Lips)",
            Category = "Bill Williams",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Defaults 13, 8 and 5 equal the calculator's fallbacks. A period of 1 makes
                    // that line equal the median price itself, and a period longer than the candle
                    // list leaves the line all null. AlligatorCalculator does not read the
                    // JawShift, TeethShift or LipsShift values.
                    Name = "JawPeriod",
                    DisplayName = "Jaw Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 13,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Period for Jaw (blue line)",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "JawShift",
                    DisplayName = "Jaw Shift",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 8,
                    MinValue = 0,
                    MaxValue = 100,
                    Description = "Shift for Jaw",
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "TeethPeriod",
                    DisplayName = "Teeth Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 8,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Period for Teeth (red line)",
                    Order = 3
                },
                new IndicatorInputDefinition
                {
                    Name = "TeethShift",
                    DisplayName = "Teeth Shift",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 5,
                    MinValue = 0,
                    MaxValue = 100,
                    Description = "Shift for Teeth",
                    Order = 4
                },
                new IndicatorInputDefinition
                {
                    Name = "LipsPeriod",
                    DisplayName = "Lips Period",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 5,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Period for Lips (green line)",
                    Order = 5
                },
                new IndicatorInputDefinition
                {
                    Name = "LipsShift",
                    DisplayName = "Lips Shift",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 3,
                    MinValue = 0,
                    MaxValue = 100,
                    Description = "Shift for Lips",
                    Order = 6
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The three colors share one ten-name list, and the defaults Blue, Red and
                    // Green are all in it. The width and visibility entries that follow take no
                    // part in the calculation.
                    Name = "JawColor",
                    DisplayName = "Jaw Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the Jaw line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "TeethColor",
                    DisplayName = "Teeth Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the Teeth line",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LipsColor",
                    DisplayName = "Lips Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the Lips line",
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
                    Description = "Width of the lines",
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
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // Each name is a key in instance.Series and the state's CachedResults. Jaw is
                    // also the series that Calculate returns.
                    Name = "Jaw",
                    DisplayName = "Jaw",
                    Order = 1
                },
                new IndicatorOutputDefinition
                {
                    Name = "Teeth",
                    DisplayName = "Teeth",
                    Order = 2
                },
                new IndicatorOutputDefinition
                {
                    Name = "Lips",
                    DisplayName = "Lips",
                    Order = 3
                }
            }
        };
    }
}
