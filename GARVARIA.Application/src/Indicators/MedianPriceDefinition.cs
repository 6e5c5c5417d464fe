/*
 * Describes the Median Price line: no inputs, three style settings and a single output. It sets
 * IsOverlay to true, while the Mass Index, Momentum and Money Flow Index definitions set it to
 * false.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Median Price overlay indicator.
/// Maps to Indicator(:=((H+L)/2));
/// </summary>
public static class MedianPriceDefinition
{
    /// <summary>
    /// Returns a new object on each call, so changes made by one caller are not seen by another.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // The empty Inputs list matches the calculator, which reads nothing from InputValues.
        return new IndicatorDefinition
        {
            Type = "MedianPrice",
            DisplayName = "Median Price",
            ShortName = "MP",
            Description = "Simple price overlay showing (High + Low) / 2 for each bar",
            Category = "Price Transform",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>(),
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Defaults to "Yellow", which must appear among EnumValues.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Yellow",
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
                    // Must equal the "MedianPrice" key under which MedianPriceCalculator stores
                    // both the instance series and its cached results.
                    Name = "MedianPrice",
                    DisplayName = "Median Price",
                    Order = 1
                }
            }
        };
    }
}
