/*
 * Declares the metadata for the triangular moving average: type key, labels, category, overlay
 * flag, two inputs, three style settings and one output. Create builds a new IndicatorDefinition
 * on each call. The "Periods" input, the Source names and the "TMA" output match what
 * TriangularMovingAverageCalculator reads and writes, so the two files must stay in step.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TriangularMovingAverageDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type equals the calculator's IndicatorType. IsOverlay is true because an average of
        // prices stays on the price scale.
        return new IndicatorDefinition
        {
            Type = "TriangularMovingAverage",
            DisplayName = "Triangular Moving Average",
            ShortName = "TMA",
            Description = "A double-smoothed simple moving average that gives more weight to the middle prices in the period",
            Category = "Trend",
            IsOverlay = true,

            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // "Periods" is the calculator's exact key; any other name makes it fall back
                    // to 14. The bounds are declared here but not checked by the calculator. A
                    // value of 2 gives an inner window of 1 and an outer window of 2, the smallest
                    // case where both averages span at least one bar.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Order = 1
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string>
                    {
                        "Open", "High", "Low", "Close",
                        "Typical", "Weighted", "Median"
                    },
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Blue is the default and is in the list. These styles are not read by the
                    // calculator, and IsVisible defaults to true.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string>
                    {
                        "Red", "Blue", "Green", "Yellow", "Orange",
                        "Purple", "Cyan", "Magenta", "White", "Black"
                    },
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
                new() { Name = "TMA", DisplayName = "TMA", Order = 1 }
            }
        };
    }
}
