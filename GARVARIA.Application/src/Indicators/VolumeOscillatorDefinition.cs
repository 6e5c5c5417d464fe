/*
 * Declares the "VolumeOscillator" indicator for its own pane. It has short and long EMA periods, a
 * switch between raw and percent output, and line styling. Its one output is named "VO", the same
 * series key that VolumeOscillatorCalculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class VolumeOscillatorDefinition
{
    /// <summary>
    /// The two periods are bounded separately to 1–500, and no rule links one to the other. The
    /// defaults of 5, 10 and false match the values the calculator falls back to when an input is
    /// absent.
    /// </summary>
    public static IndicatorDefinition Create() => new()
    {
        Type = "VolumeOscillator",
        DisplayName = "Volume Oscillator",
        ShortName = "VO",
        Description = "Shows the difference between two volume EMAs; signals increasing or decreasing volume momentum",
        Category = "Volume",
        IsOverlay = false,
        Inputs = new()
        {
            new IndicatorInputDefinition { Name = "ShortTerm", DisplayName = "Short Term", Type = IndicatorInputType.Integer, DefaultValue = 5, MinValue = 1, MaxValue = 500, Order = 1 },
            new IndicatorInputDefinition { Name = "LongTerm", DisplayName = "Long Term", Type = IndicatorInputType.Integer, DefaultValue = 10, MinValue = 1, MaxValue = 500, Order = 2 },
            new IndicatorInputDefinition { Name = "PointsOrPercent", DisplayName = "Show as Percent", Type = IndicatorInputType.Boolean, DefaultValue = false, Description = "If true, shows as percentage difference", Order = 3 }
        },
        Styles = new()
        {
            new IndicatorStyleDefinition { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Blue", EnumTypeName = "Color", EnumValues = new(){"Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black"}, Order = 1 },
            new IndicatorStyleDefinition { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
            new IndicatorStyleDefinition { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 }
        },
        Outputs = new()
        {
            new IndicatorOutputDefinition { Name = "VO", DisplayName = "Volume Oscillator", Order = 1 }
        }
    };
}
