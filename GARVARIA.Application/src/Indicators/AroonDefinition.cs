/*
 * Describes the Aroon indicator: one Periods input, style settings for its two lines, and two
 * outputs. The output names are the series keys AroonCalculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Aroon indicator
/// </summary>
public static class AroonDefinition
{
    /// <summary>
    /// Returns a new object on each call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "Aroon",
            DisplayName = "Aroon",
            ShortName = "Aroon",
            Description = "Aroon indicator measures the time since the highest high and lowest low within a period, identifying trend changes",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The default of 14 equals the calculator's fallback. The calculator does not
                    // check MinValue 2 or MaxValue 500 itself. With Periods 14, the first 14
                    // values of each line are null.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // UpLineColor defaults to Green and DownLineColor to Red. AroonCalculator
                    // reads none of these style names.
                    Name = "UpLineColor",
                    DisplayName = "Aroon Up Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "DownLineColor",
                    DisplayName = "Aroon Down Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 2
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 3
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Order = 4
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "AroonUp", DisplayName = "Aroon Up", Order = 1 },
                new() { Name = "AroonDown", DisplayName = "Aroon Down", Order = 2 }
            }
        };
    }
}
