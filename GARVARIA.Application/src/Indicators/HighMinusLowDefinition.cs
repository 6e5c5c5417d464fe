/*
 * Describes the High Minus Low indicator: no inputs, one output named HML and three style
 * settings. The output name matches the only series key HighMinusLowCalculator stores, the per-bar
 * high minus low, and the Type string equals that calculator's IndicatorType.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class HighMinusLowDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "HighMinusLow",
            DisplayName = "High Minus Low",
            ShortName = "HML",
            Description = "Simple range indicator showing the difference between the High and Low price for each bar",
            Category = "Volatility",
            IsOverlay = false,
            
            Inputs = new List<IndicatorInputDefinition>
            {
                // No inputs needed - HML has no parameters
            },
            
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // With no period to wait on, the calculator fills every bar from the first
                    // candle with no leading nulls. The styles therefore cover only one line's
                    // colour, width and visibility.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Number,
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
                new IndicatorOutputDefinition
                {
                    // The name HML must stay equal to the calculator's key, because its Calculate
                    // reads instance.Series["HML"] through the indexer rather than
                    // GetValueOrDefault.
                    Name = "HML",
                    DisplayName = "High Minus Low",
                    Order = 1
                }
            }
        };
    }
}
