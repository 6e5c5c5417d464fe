/*
 * Builds the metadata record for the FrAMA indicator: its type key, display names, trend category,
 * overlay flag, two user inputs, one output line and four style settings. Create returns a new
 * IndicatorDefinition on each call, with fresh lists and dictionaries, so one caller editing the
 * result does not change what another receives. Every enum default here appears in its own
 * EnumValues list, and each numeric default lies within its MinValue and MaxValue range.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class FramaDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "FrAMA",
            DisplayName = "Fractal Adaptive Moving Average",
            ShortName = "FrAMA",
            Description = "Fractal Adaptive Moving Average - adjusts smoothing based on market's fractal dimension",
            Category = "Trend",
            IsOverlay = true,
            
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The Period input is numeric, with a default of 14 and bounds of 2 to 500.
                    // Its Order of 1 places it before Source, which takes one of seven price-field
                    // names, uses PriceSource as its enum type name and defaults to Close.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Number,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods for fractal calculation",
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Description = "Price data to use for calculation",
                    Order = 2
                }
            },
            
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // The output's DefaultStyles keys LineColor, LineStyle and LineWidth are the
                    // Names of three style definitions below, and their values DarkBlue, Solid and
                    // 1 equal those styles' DefaultValue, so the two places must be changed
                    // together to stay consistent.
                    Name = "FrAMA",
                    DisplayName = "FrAMA",
                    Description = "Fractal Adaptive Moving Average line",
                    Order = 1,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "DarkBlue" },
                        { "LineStyle", "Solid" },
                        { "LineWidth", 1 }
                    }
                }
            },
            
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // This colour list ends with DarkBlue, which no other colour list in these
                    // definitions contains; removing it would leave the default outside its own
                    // choices. IsVisible, further down, is the only Boolean style in this
                    // definition.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DarkBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DarkBlue" },
                    Description = "Color of the FrAMA line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the FrAMA line",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Number,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the FrAMA line",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 4
                }
            }
        };
    }
}
