using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Williams Accumulation/Distribution calculator
/// Larry Williams' indicator tracking buying and selling pressure based on
/// the relationship between closing price and daily range
/// </summary>
public class WilliamsAccumulationDistributionCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// This type key must match Type in WilliamsAccumulationDistributionDefinition.Create.
    /// </summary>
    public string IndicatorType => "WilliamsAccumulationDistribution";

    /// <summary>
    /// Calculate Williams A/D indicator values using standard method
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(
        List<OHLCData> ohlcData,
        IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Calculate Williams A/D indicator values incrementally
    /// Williams A/D is calculated using:
    /// - If close > previous close: AD = AD + (close - min(low, prev_close))
    /// - If close < previous close: AD = AD + (close - max(high, prev_close))
    /// - Else: AD = AD (no change)
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var totalSw = System.Diagnostics.Stopwatch.StartNew();

        // Calculate Williams A/D values
        var results = new List<(DateTime Time, double? Value)>();
        // The running total starts at zero, so every value is relative to the first candle in the
        // list; a different history start shifts the whole line.
        double ad = 0.0;

        // First candle has no previous close, AD starts at 0
        if (ohlcData.Count > 0)
            results.Add((ohlcData[0].Time, ad));

        // Subsequent candles: calculate AD change based on price movement
        for (int i = 1; i < ohlcData.Count; i++)
        {
            var candle = ohlcData[i];
            var prevClose = ohlcData[i - 1].Close;

            // Example: previous close 10, candle low 9, close 11 adds 11-9=2; with low 10.5 it
            // adds 11-10=1, since the lower of low and previous close is used.
            if (candle.Close > prevClose)
            {
                // Bullish: close is higher than previous close
                ad += candle.Close - Math.Min(candle.Low, prevClose);
            }
            else if (candle.Close < prevClose)
            {
                // Bearish: close is lower than previous close
                ad += candle.Close - Math.Max(candle.High, prevClose);
            }

            // If close == prevClose, no change (ad += 0)

            results.Add((candle.Time, ad));
        }

        // Store in instance
        instance.Series["WAD"] = results;

        totalSw.Stop();

        // Create new state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // This key must match the "WAD" series name and the definition's output name.
                ["WAD"] = results
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Williams A/D requires cumulative calculation from first candle - always full recalculation
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // Williams A/D doesn't use lookback window, so we always do full recalculation
        return false;
    }
}

/// <summary>
/// Factory for creating Williams A/D indicator instances
/// </summary>
public static class WilliamsAccumulationDistributionDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "WilliamsAccumulationDistribution",
            DisplayName = "Williams Accumulation/Distribution",
            ShortName = "WAD",
            Description = "Larry Williams' Accumulation/Distribution tracks buying and selling pressure based on the relationship between closing price and daily range",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                // No input parameters needed
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Cyan",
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
                    Name = "WAD",
                    DisplayName = "WAD",
                    Order = 1
                }
            }
        };
    }
}
