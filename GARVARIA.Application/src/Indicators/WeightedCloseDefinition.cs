/*
 * Declares the "WeightedClose" price transform, drawn as an overlay on the price chart. It has no
 * inputs, an orange default line with width and visibility styles, and one output named "WC", the
 * key WeightedCloseCalculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class WeightedCloseDefinition
{
    /// <summary>
    /// Inputs is empty because the formula has no parameters, and the calculator reads nothing from
    /// InputValues.
    /// </summary>
    public static IndicatorDefinition Create() => new()
    {
        Type = "WeightedClose",
        DisplayName = "Weighted Close",
        ShortName = "WC",
        Description = "Price transform giving extra weight to the Close: (High + Low + Close + Close) / 4",
        Category = "Price Transform",
        IsOverlay = true,
        Inputs = new(),
        Styles = new()
        {
            new IndicatorStyleDefinition { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Orange", EnumTypeName = "Color", EnumValues = new(){"Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black"}, Order = 1 },
            new IndicatorStyleDefinition { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
            new IndicatorStyleDefinition { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 }
        },
        Outputs = new()
        {
            new IndicatorOutputDefinition { Name = "WC", DisplayName = "Weighted Close", Order = 1 }
        }
    };
}
