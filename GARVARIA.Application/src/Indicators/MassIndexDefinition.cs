/*
 * Builds the metadata for the Mass Index: one integer input, three style settings and one output
 * line. MassIndexCalculator reads the input named "Periods" from InputValues and writes its values
 * into instance.Series under "MI". Renaming either name here without changing the calculator
 * breaks the link between settings and results.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Mass Index indicator.
/// </summary>
public static class MassIndexDefinition
{
    /// <summary>
    /// Returns a new definition object on every call, so a caller that changes it does not affect
    /// other callers.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "MassIndex",
            DisplayName = "Mass Index",
            ShortName = "MI",
            Description = "Identifies potential trend reversals by measuring the narrowing and widening of the high-low trading range",
            Category = "Volatility",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The calculator falls back to 25 when this key is absent and leaves the first
                    // Periods + 16 bars null. With the default of 25 that is 41 bars; with the
                    // minimum of 2 it is 18.
                    Name = "Periods",
                    DisplayName = "Summation Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 25,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods for the summation",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The default "Orange" must be one of EnumValues. This is the same ten-color
                    // list the Median Price definition offers.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Orange",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new()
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
                new()
                {
                    // Must equal the "MI" key under which the calculator stores the series and its
                    // cached results.
                    Name = "MI",
                    DisplayName = "Mass Index",
                    Order = 1
                }
            }
        };
    }
}
