/*
 * Builds the descriptive record for the Swing Index: one decimal input, three style settings, and
 * one output named SI, which is the series key SwingIndexCalculator writes. The calculator reads
 * LimitMoveValue under the same name with the same default of 0.5, so the two must be changed
 * together. Each call to Create returns a new object.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class SwingIndexDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "SwingIndex",
            DisplayName = "Swing Index",
            ShortName = "SI",
            Description = "Welles Wilder's Swing Index measures the strength of a price swing on a scale of -100 to +100",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new()
            {
                new()
                {
                    // The minimum of 0.001 keeps the declared range above zero. The calculator
                    // outputs 0 for every candle when this value is 0, and a smaller limit scales
                    // every value up because the result is divided by it.
                    Name = "LimitMoveValue",
                    DisplayName = "Limit Move Value",
                    Type = IndicatorInputType.Double,
                    DefaultValue = 0.5,
                    MinValue = 0.001,
                    MaxValue = 10000d,
                    Description = "Maximum daily price movement limit",
                    Order = 1
                }
            },
            Styles = new()
            {
                new()
                {
                    // The style defaults are a blue line, a width of 1 within the range 1 to 10,
                    // and visible.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new()
            {
                new() { Name = "SI", DisplayName = "Swing Index", Order = 1 }
            }
        };
    }
}
