/*
 * Computes five Ichimoku series from OHLC bars in a single pass, and each series has one entry per
 * bar with that bar's time. Tenkan, Kijun and Span B are midpoints of the highest high and lowest
 * low over their own trailing windows. Span A averages Tenkan and Kijun, and Chikou copies the
 * close. The five lists replace instance.Series and are cached in the new state along with the
 * three periods. Tenkan is returned as the primary series, and Calculate delegates with no
 * previous state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Ichimoku Kinko Hyo indicator calculator.
/// Calculates multiple components: Tenkan-sen, Kijun-sen, Senkou Span A/B, and Chikou Span.
/// </summary>
public class IchimokuCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Matches the Type string in IchimokuDefinition.
    /// </summary>
    public string IndicatorType => "Ichimoku";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Calculate Ichimoku with optional state persistence
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Missing keys fall back to 9, 26 and 52. Each period must be at least 1: with zero or
        // less the window at bar 0 is empty, and Max throws InvalidOperationException.
        int tenkan = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Tenkan", 9));
        int kijun = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Kijun", 26));
        int senkou = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Senkou", 52));
        
        var tenkanResult = new List<(DateTime Time, double? Value)>();
        var kijunResult = new List<(DateTime Time, double? Value)>();
        var spanAResult = new List<(DateTime Time, double? Value)>();
        var spanBResult = new List<(DateTime Time, double? Value)>();
        var chikouResult = new List<(DateTime Time, double? Value)>();

        // Extract High, Low, Close arrays
        var highs = ohlcData.Select(c => c.High).ToList();
        var lows = ohlcData.Select(c => c.Low).ToList();
        var closes = ohlcData.Select(c => c.Close).ToList();

        var maxPeriod = Math.Max(Math.Max(tenkan, kijun), senkou);

        // Each bar appends exactly one entry to every list, so all five stay index-aligned with
        // ohlcData.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Chikou Span: Current price (no shift needed here)
            chikouResult.Add((ohlcData[i].Time, closes[i]));
            
            // Tenkan-sen: (Highest High + Lowest Low) / 2 for tenkan period
            double? tenkanValue = null;
            // The window covers bars i-tenkan+1 through i, so the first value appears at i =
            // tenkan-1. Example with tenkan 9: at i = 8, bars 0 to 8 with a highest high of 110
            // and a lowest low of 100 give 105.
            if (i >= tenkan - 1)
            {
                // Skip and Take rescan the whole window on every bar, so the cost grows with the
                // number of bars times the period.
                var periodHighs = highs.Skip(i - tenkan + 1).Take(tenkan);
                var periodLows = lows.Skip(i - tenkan + 1).Take(tenkan);
                double highest = periodHighs.Max();
                double lowest = periodLows.Min();
                tenkanValue = (highest + lowest) / 2.0;
            }
            tenkanResult.Add((ohlcData[i].Time, tenkanValue));

            // Kijun-sen: (Highest High + Lowest Low) / 2 for kijun period
            double? kijunValue = null;
            if (i >= kijun - 1)
            {
                var periodHighs = highs.Skip(i - kijun + 1).Take(kijun);
                var periodLows = lows.Skip(i - kijun + 1).Take(kijun);
                double highest = periodHighs.Max();
                double lowest = periodLows.Min();
                kijunValue = (highest + lowest) / 2.0;
            }
            kijunResult.Add((ohlcData[i].Time, kijunValue));

            // Senkou Span A: (Tenkan + Kijun) / 2, plotted Kijun periods ahead
            double? spanAValue = null;
            // Span A exists only when both inputs exist, that is from bar max(tenkan, kijun)-1.
            // With the defaults this is bar 25.
            if (tenkanValue.HasValue && kijunValue.HasValue)
            {
                spanAValue = (tenkanValue.Value + kijunValue.Value) / 2.0;
            }
            // The value is stored at the current bar's own time, in the same position as its
            // inputs.
            spanAResult.Add((ohlcData[i].Time, spanAValue));

            // Senkou Span B: (Highest High + Lowest Low) / 2 for senkou period
            // Plotted Kijun periods ahead
            double? spanBValue = null;
            // With the default 52, Span B starts at bar 51, so it is the last of the series to
            // become non-null.
            if (i >= senkou - 1)
            {
                var periodHighs = highs.Skip(i - senkou + 1).Take(senkou);
                var periodLows = lows.Skip(i - senkou + 1).Take(senkou);
                double highest = periodHighs.Max();
                double lowest = periodLows.Min();
                spanBValue = (highest + lowest) / 2.0;
            }
            spanBResult.Add((ohlcData[i].Time, spanBValue));
        }

        // Store all series
        instance.Series = new Dictionary<string, List<(DateTime Time, double? Value)>>
        {
            // Assigning a new dictionary drops any other keys the instance's series held before.
            ["Tenkan"] = tenkanResult,
            ["Kijun"] = kijunResult,
            ["SpanA"] = spanAResult,
            ["SpanB"] = spanBResult,
            ["Chikou"] = chikouResult
        };
        
        stopwatch.Stop();
        
        // Update state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                // These are the same list objects placed in instance.Series, not copies.
                ["Tenkan"] = tenkanResult,
                ["Kijun"] = kijunResult,
                ["SpanA"] = spanAResult,
                ["SpanB"] = spanBResult,
                ["Chikou"] = chikouResult
            },
            StateData = new Dictionary<string, object>
            {
                ["Tenkan"] = tenkan,
                ["Kijun"] = kijun,
                ["Senkou"] = senkou
            }
        };
        
        // Return tenkan as primary result
        return tenkanResult;
    }

    /// <summary>
    /// Check if we can calculate incrementally
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // Returns false for every input and every previous state.
        return false;
    }
}
