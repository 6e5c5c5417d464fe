/*
 * Builds the fixed metadata for the historical volatility indicator: its identity, its category,
 * the three inputs the calculator reads, its line styles and its single output.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Historical Volatility indicator definition
/// </summary>
public static class HistoricalVolatilityDefinition
{
    /// <summary>
    /// Returns a new IndicatorDefinition on each call, so one caller changing its lists does not
    /// affect another.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Type, the input names and the output name "HV" are the same strings
        // HistoricalVolatilityCalculator uses. The defaults 21, 252 and "Close" equal the
        // calculator's own fallbacks. Periods starts at 2 because each window holds exactly that
        // many returns, and a sample standard deviation needs at least two. Once lowercased, the
        // Source enum values match ExtractSourceData's cases. The calculator does not check these
        // bounds itself.
        return new IndicatorDefinition
        {
            Type = "HistoricalVolatility",
            DisplayName = "Historical Volatility",
            ShortName = "HV",
            Description = "Measures the annualized standard deviation of logarithmic price returns over a specified period",
            Category = "Volatility",
            IsOverlay = false, // Appears in separate panel
            Inputs = new List<IndicatorInputDefinition>
            {
                new() { Name = "Periods", DisplayName = "Periods", Type = IndicatorInputType.Integer, DefaultValue = 21, MinValue = 2, MaxValue = 500, Description = "Number of periods for calculation", Order = 1 },
                new() { Name = "BarHistory", DisplayName = "Bars Per Year", Type = IndicatorInputType.Integer, DefaultValue = 252, MinValue = 1, MaxValue = 365, Description = "Number of trading bars per year (252 for daily stocks)", Order = 2 },
                new() { Name = "Source", DisplayName = "Source", Type = IndicatorInputType.Enum, DefaultValue = "Close", EnumTypeName = "PriceSource", EnumValues = new() { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" }, Description = "Price source", Order = 3 },
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new() { Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.Enum, DefaultValue = "Orange", EnumTypeName = "Color", EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" }, Order = 1 },
                new() { Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1, MinValue = 1, MaxValue = 10, Order = 2 },
                new() { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Order = 3 },
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "HV", DisplayName = "Historical Volatility", Order = 1 },
            },
        };
    }
}
