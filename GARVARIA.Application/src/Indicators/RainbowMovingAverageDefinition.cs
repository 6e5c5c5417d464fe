/*
 * Describes the RainbowMovingAverage indicator to the rest of the application: inputs Periods,
 * Levels and Source, three style settings, and one output named RMA. The Type, input names,
 * default values and output name match the keys and fallbacks read by
 * RainbowMovingAverageCalculator. Renaming an input on one side only leaves the calculator on its
 * fallback values, and renaming the output on one side only leaves it writing a series that no
 * output describes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class RainbowMovingAverageDefinition
    {
        /// <summary>
        /// Each call returns a new definition. The RMA output holds averages of source-price
        /// averages, so its values are in price units, consistent with IsOverlay being true.
        /// </summary>
        public static IndicatorDefinition Create() => new IndicatorDefinition
        {
            Type = "RainbowMovingAverage",
            DisplayName = "Rainbow Moving Average",
            ShortName = "RMA",
            Description = "Multiple iterated SMAs forming a 'rainbow' display — returns average of all rainbow levels as a trend indicator",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // Periods is the single window length shared by every level, not a list of
                    // periods. MinValue and MaxValue are only declared here, since the calculator
                    // accepts any integer it is given.
                    Name = "Periods", DisplayName = "Base Period", Type = IndicatorInputType.Integer, DefaultValue = 2,
                    MinValue = 2, MaxValue = 100,
                    Description = "Base SMA period for each rainbow level",
                    Order = 1
                },
                new()
                {
                    Name = "Levels", DisplayName = "Levels", Type = IndicatorInputType.Integer, DefaultValue = 10,
                    MinValue = 2, MaxValue = 20,
                    Description = "Number of rainbow levels",
                    Order = 2
                },
                new()
                {
                    Name = "Source", DisplayName = "Source", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 3
                },
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The default line colour, Orange, is one of the listed values.
                    Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Orange",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1,
                    MinValue = 1, MaxValue = 10, Order = 2
                },
                new()
                {
                    Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "RMA", DisplayName = "Rainbow MA", Order = 1 }
            }
        };
    }
}
