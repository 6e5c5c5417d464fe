/*
 * Declares the metadata for the time-series moving average: type key, labels, category, overlay
 * flag, two inputs, three style settings and one output. Create returns a newly built
 * IndicatorDefinition on each call. The input and output names match the keys that
 * TimeSeriesMovingAverageCalculator reads from InputValues and writes to instance.Series, so the
 * two files must change together.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TimeSeriesMovingAverageDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type equals the calculator's IndicatorType. IsOverlay is true because the regression
        // endpoint is on the same scale as the chosen price.
        return new IndicatorDefinition
        {
            Type = "TimeSeriesMovingAverage",
            DisplayName = "Time Series Moving Average",
            ShortName = "TSMA",
            Description = "A moving average based on linear regression — plots the endpoint of the regression line for each bar",
            Category = "Trend",
            IsOverlay = true,

            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // "Periods" (plural) is the exact key the calculator looks up; under any other
                    // name the calculator silently uses 14. MinValue 2 keeps at least two points
                    // per window, where the slope is defined, but the calculator does not enforce
                    // this range itself. EnumTypeName tags the Source list as PriceSource, and
                    // each of its seven names hits a case in the calculator's switch.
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
                    // The default, Cyan, is one of the ten listed colours. The styles are
                    // presentation settings only: the calculator reads none of them, and IsVisible
                    // is a Boolean that defaults to true.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Cyan",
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
                new() { Name = "TSMA", DisplayName = "TSMA", Order = 1 }
            }
        };
    }
}
