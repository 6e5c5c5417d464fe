/*
 * Describes the price rate-of-change indicator: its identity and category, the two inputs the
 * calculator reads, its line styles and its single output series.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class PriceRocDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type equals the calculator's IndicatorType. The input names Periods and Source match the
        // keys the calculator looks up, and the output name ROC matches the series key it writes.
        // The Periods default of 12 repeats the calculator's own fallback. Each Source option
        // lowercases to a case in the calculator's switch, so every listed choice selects its own
        // price rather than falling back to Close. The 1 to 500 range is declared here, and the
        // calculator itself does not check it.
        return new IndicatorDefinition
        {
            Type = "PriceROC",
            DisplayName = "Price Rate of Change",
            ShortName = "ROC",
            Description = "Measures the percentage change in price from one period to the next, showing momentum direction",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
        {
            new() { Name = "Periods", DisplayName = "Periods", Type = IndicatorInputType.Integer, DefaultValue = 12, MinValue = 1, MaxValue = 500, Order = 1 },
            new() { Name = "Source", DisplayName = "Source", Type = IndicatorInputType.Enum, DefaultValue = "Close", EnumTypeName = "PriceSource", EnumValues = new() { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" }, Order = 2 },
        },
            Styles = new List<IndicatorStyleDefinition>
        {
            new() { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Blue", EnumTypeName = "Color", EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 1 },
            new() { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
            new() { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 },
        },
            Outputs = new List<IndicatorOutputDefinition>
        {
            new() { Name = "ROC", DisplayName = "ROC", Order = 1 }
        }
        };
    }
}
