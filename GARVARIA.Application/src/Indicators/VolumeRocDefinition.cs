/*
 * Declares the "VolumeROC" indicator for a separate pane. It has one Periods input with a default
 * of 14 and a range of 1–500, plus line color, width and visibility styles. Its one output is
 * named "VROC", the key VolumeRocCalculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class VolumeRocDefinition
{
    /// <summary>
    /// At the minimum Periods of 1, each value compares a bar with the bar just before it.
    /// </summary>
    public static IndicatorDefinition Create() => new()
    {
        Type = "VolumeROC",
        DisplayName = "Volume Rate of Change",
        ShortName = "VROC",
        Description = "Measures the percentage change in volume over a specified period to identify volume momentum",
        Category = "Volume",
        IsOverlay = false,
        Inputs = new()
        {
            new IndicatorInputDefinition { Name = "Periods", DisplayName = "Periods", Type = IndicatorInputType.Integer, DefaultValue = 14, MinValue = 1, MaxValue = 500, Order = 1 }
        },
        Styles = new()
        {
            new IndicatorStyleDefinition { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Blue", EnumTypeName = "Color", EnumValues = new(){"Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black"}, Order = 1 },
            new IndicatorStyleDefinition { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
            new IndicatorStyleDefinition { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 }
        },
        Outputs = new()
        {
            new IndicatorOutputDefinition { Name = "VROC", DisplayName = "Volume ROC", Order = 1 }
        }
    };
}
