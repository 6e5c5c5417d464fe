using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Welles Wilder Smoothing calculator
/// Implements Welles Wilder's smoothing method (equivalent to EMA with alpha=1/n)
/// Used internally in ATR, RSI, and ADX calculations
/// </summary>
public class WellesWilderSmoothingCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// This key is the string the registry and definition share; it must match Type in
    /// WellesWilderSmoothingDefinition.Create.
    /// </summary>
    public string IndicatorType => "WellesWilderSmoothing";

    /// <summary>
    /// Calculate WWS indicator values using standard method
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Calculate WWS indicator values incrementally
    /// WWS is calculated as: wws = wws - wws/n + observation/n
    /// where wws is initialized with the first observation's value
    /// No lookback required - each value depends only on the previous value
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        // The input key is "Periods" (plural), matching the definition's input name; a missing key
        // falls back to 14.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));
        // A null Source value falls back to "Close" rather than failing.
        var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

        // Extract price data based on source
        var sourceData = ExtractSourceData(ohlcData, source);

        // Calculate WWS values
        var results = new List<(DateTime Time, double? Value)>();
        // Null marks that no observation has been taken yet, so the first candle seeds the running
        // value.
        double? wws = null;

        // An empty candle list yields no results, and LastCandleTime below stays at its default.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            if (wws == null)
            {
                // First value: initialize with first data point
                wws = sourceData[i];
                // Values before index period-1 are hidden as null even though the running sum is
                // already seeded, so the line starts at the same index an n-period average would.
                results.Add((ohlcData[i].Time, i >= period - 1 ? wws : null));
            }
            else
            {
                // WWS formula: wws = wws - wws/n + observation/n
                wws = wws.Value - (wws.Value / period) + sourceData[i] / period;
                results.Add((ohlcData[i].Time, i >= period - 1 ? wws : null));
            }
        }

        // Store in instance
        instance.Series["WWS"] = results;

        totalSw.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["WWS"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// WWS requires no lookback - always full recalculation for consistency
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // WWS doesn't use lookback window, so we always do full recalculation
        return false;
    }

    /// <summary>
    /// Extract source data from OHLC based on source type
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList() // Default to Close
        };
    }
}

/// <summary>
/// Factory for creating WWS indicator instances
/// </summary>
public static class WellesWilderSmoothingDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "WellesWilderSmoothing",
            DisplayName = "Welles Wilder Smoothing",
            ShortName = "WWS",
            Description = "Welles Wilder's smoothing method (equivalent to EMA with alpha=1/n), used internally in ATR, RSI, and ADX",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Periods of at least 1 keep the division by period in the recurrence nonzero.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string>
                    {
                        "Open",
                        "High",
                        "Low",
                        "Close",
                        "Typical",
                        "Weighted",
                        "Median"
                    },
                    Order = 2
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string>
                    {
                        "Red",
                        "Blue",
                        "Green",
                        "Yellow",
                        "Orange",
                        "Purple",
                        "Cyan",
                        "Magenta",
                        "White",
                        "Black"
                    },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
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
                    // This output name must match the "WWS" key written to instance.Series and
                    // CachedResults.
                    Name = "WWS",
                    DisplayName = "WWS",
                    Order = 1
                }
            }
        };
    }
}
