/*
 * Describes the prime number bands indicator: its identity and category, the absence of inputs,
 * separate colours for the two bands, and the Upper and Lower output series.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class PrimeNumberBandsDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type equals the calculator's IndicatorType, and the output names Upper and Lower match
        // the series keys the calculator writes. The input list is empty because the calculator
        // reads no inputs and works directly from each candle's high and low. IsOverlay is true,
        // unlike the other definitions here, because the band values are whole-number price levels
        // on the candles' own scale.
        return new IndicatorDefinition
        {
            Type = "PrimeNumberBands",
            DisplayName = "Prime Number Bands",
            ShortName = "PNB",
            Description = "Support and resistance bands based on nearest prime numbers above the high and below the low",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>(),
            Styles = new List<IndicatorStyleDefinition>
        {
            new() { Name = "UpperLineColor", DisplayName = "Upper Band Color", Type = IndicatorInputType.Enum, DefaultValue = "Red", EnumTypeName = "Color", EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 1 },
            new() { Name = "LowerLineColor", DisplayName = "Lower Band Color", Type = IndicatorInputType.Enum, DefaultValue = "Green", EnumTypeName = "Color", EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 2 },
            new() { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 3 },
            new() { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 4 },
        },
            Outputs = new List<IndicatorOutputDefinition>
        {
            new() { Name = "Upper", DisplayName = "Upper Band", Order = 1 },
            new() { Name = "Lower", DisplayName = "Lower Band", Order = 2 }
        }
        };
    }
}
