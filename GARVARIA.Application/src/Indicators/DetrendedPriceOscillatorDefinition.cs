/*
 * Describes the DPO oscillator: the "DetrendedPriceOscillator" type key and the "Periods" and
 * "Source" inputs with defaults 20 and "Close". These match the keys and fallbacks that
 * DetrendedPriceOscillatorCalculator reads. It adds three styles and a "DPO" output named like the
 * series the calculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class DetrendedPriceOscillatorDefinition
{
    public static IndicatorDefinition Create()
    {
        // Shown in a separate panel because the values are price differences around zero rather
        // than prices. At the minimum of 2 periods the shift is 2, so the first value lands at
        // index 2 - 1 + 2 = 3.
        return new IndicatorDefinition
        {
            Type = "DetrendedPriceOscillator",
            DisplayName = "Detrended Price Oscillator",
            ShortName = "DPO",
            Description = "Removes the trend from price to identify short-term cycles",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new()
            {
                new IndicatorInputDefinition { Name = "Periods", DisplayName = "Periods", Type = IndicatorInputType.Integer, DefaultValue = 20, MinValue = 2, MaxValue = 500, Description = "Number of periods for MA calculation", Order = 1 },
                new IndicatorInputDefinition { Name = "Source", DisplayName = "Source", Type = IndicatorInputType.Enum, DefaultValue = "Close", EnumTypeName = "PriceSource", EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" }, Description = "Price source", Order = 2 }
            },
            Styles = new()
            {
                new IndicatorStyleDefinition { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Blue", EnumTypeName = "Color", EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 1 },
                new IndicatorStyleDefinition { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
                new IndicatorStyleDefinition { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Bool, DefaultValue = true, Order = 3 }
            },
            Outputs = new() { new IndicatorOutputDefinition { Name = "DPO", DisplayName = "DPO", Order = 1 } }
        };
    }
}
