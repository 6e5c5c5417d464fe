/*
 * Describes the True Range indicator with no inputs, three style options and one output. Type
 * "TrueRange" and output name "TR" match the IndicatorType and Series key used by
 * TrueRangeCalculator.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TrueRangeDefinition
{
    /// <summary>
    /// The empty Inputs list fits the calculator, which reads nothing from InputValues. The
    /// description restates the formula the calculator applies, with the first candle using only
    /// high minus low.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "TrueRange",
            DisplayName = "True Range",
            ShortName = "TR",
            Description = "The greatest of: current High minus Low, absolute High minus previous Close, absolute Low minus previous Close",
            Category = "Volatility",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>(),
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The calculator reads none of these styles. EnumTypeName tags the colour list
                    // as "Color", and IsVisible below is the only Boolean style, defaulting to
                    // true.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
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
                new IndicatorOutputDefinition { Name = "TR", DisplayName = "True Range", Order = 1 }
            }
        };
    }
}
