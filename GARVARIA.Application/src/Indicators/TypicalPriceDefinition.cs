/*
 * Describes the Typical Price indicator with no inputs, three style options and one "TP" output.
 * Its Type and output name match TypicalPriceCalculator's IndicatorType and Series key.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TypicalPriceDefinition
{
    /// <summary>
    /// IsOverlay is true here, unlike the TRIX, True Range and Ultimate Oscillator definitions.
    /// This fits a series measured in the same price units as the candles. The description's
    /// formula is the one the calculator applies.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "TypicalPrice",
            DisplayName = "Typical Price",
            ShortName = "TP",
            Description = "Arithmetic average of the High, Low, and Close prices: (High + Low + Close) / 3",
            Category = "Price Transform",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>(),
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Yellow is the default colour here; the allowed colours are the same ten
                    // listed in the other definitions.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Yellow",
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
                new IndicatorOutputDefinition { Name = "TP", DisplayName = "Typical Price", Order = 1 }
            }
        };
    }
}
