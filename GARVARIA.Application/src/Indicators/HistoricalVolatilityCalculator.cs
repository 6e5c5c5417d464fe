/*
 * Turns a list of OHLC bars into an annualized volatility series with one entry per bar.
 * CalculateIncremental picks one price per bar through ExtractSourceData and turns each pair of
 * consecutive prices into a log return. It then takes the sample standard deviation of each
 * rolling window of returns and scales it to a yearly percentage. The resulting list is written to
 * the instance's "HV" series, stored in the new state and returned. Calculate delegates to it with
 * no previous state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Historical Volatility indicator calculator.
/// Calculates annualized standard deviation of log returns.
/// </summary>
public class HistoricalVolatilityCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Matches the Type string in HistoricalVolatilityDefinition.
    /// </summary>
    public string IndicatorType => "HistoricalVolatility";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Passes a null previous state and discards the new state, leaving only the returned
        // series and the instance's "HV" entry.
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    /// <summary>
    /// Calculate Historical Volatility with optional state persistence
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Missing keys fall back to 21 periods, 252 bars per year and the close price.
        // Convert.ToInt32 throws if a stored value cannot be converted to an integer.
        int periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 21));
        int barHistory = Convert.ToInt32(instance.InputValues.GetValueOrDefault("BarHistory", 252));
        string source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        
        // Extract source data
        var sourceData = ExtractSourceData(ohlcData, source);

        // Calculate log returns: ln(P_t / P_{t-1})
        var logReturns = new List<double?>();
        // The placeholder keeps logReturns aligned with the bars: logReturns[k] holds the return
        // from bar k-1 to bar k.
        logReturns.Add(null); // First return is undefined
        
        for (int i = 1; i < sourceData.Count; i++)
        {
            // A zero or negative price on either side makes the logarithm undefined. That return
            // is stored as null, and the rolling window skips it.
            if (sourceData[i] > 0 && sourceData[i - 1] > 0)
            {
                // Example: prices 100 then 101 give ln(1.01) ≈ 0.00995.
                var logReturn = Math.Log(sourceData[i] / sourceData[i - 1]);
                logReturns.Add(logReturn);
            }
            else
            {
                logReturns.Add(null);
            }
        }

        // Calculate rolling HV
        var hvResults = new List<(DateTime Time, double? Value)>();
        
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Each window covers returns i-periods+1 through i, so the first window made only of
            // real returns is at i = periods (returns 1 to periods). Every earlier bar gets null.
            if (i < periods)
            {
                hvResults.Add((ohlcData[i].Time, null));
                continue;
            }

            // Get returns for the period
            var periodReturns = new List<double>();
            for (int j = i - periods + 1; j <= i; j++)
            {
                if (logReturns[j].HasValue)
                {
                    periodReturns.Add(logReturns[j]!.Value);
                }
            }

            // The sample variance divides by count-1, so it needs at least two valid returns. With
            // periods = 1 the window holds a single return and every bar stays null.
            if (periodReturns.Count < 2)
            {
                hvResults.Add((ohlcData[i].Time, null));
                continue;
            }

            // Calculate standard deviation (sample standard deviation, n-1)
            var mean = periodReturns.Average();
            // If every return in the window is identical, the variance is 0, so the bar gets an HV
            // of 0 rather than null.
            var variance = periodReturns.Sum(r => (r - mean) * (r - mean)) / (periodReturns.Count - 1);
            var stdDev = Math.Sqrt(variance);

            // Annualize: HV = StdDev * sqrt(BarHistory) * 100
            var hv = stdDev * Math.Sqrt(barHistory) * 100.0; // Convert to percentage

            // Example: a per-bar standard deviation of 0.01 with 252 bars per year gives 0.01 ×
            // √252 × 100 ≈ 15.87.
            hvResults.Add((ohlcData[i].Time, hv));
        }

        // Only the "HV" key is set, so other entries already in instance.Series are kept. The same
        // list object is also cached in the state and returned, so a change to one shows in all
        // three.
        instance.Series["HV"] = hvResults;
        
        stopwatch.Stop();
        
        // Update state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["HV"] = hvResults
            },
            StateData = new Dictionary<string, object>()
        };
        
        return hvResults;
    }

    /// <summary>
    /// Check if we can calculate incrementally
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // Returns false for every input and every previous state.
        return false; // Historical Volatility doesn't support incremental calculation
    }

    /// <summary>
    /// Matching is case-insensitive through ToLower, and any unrecognised name falls back to the
    /// close price. Example with H=12, L=8, C=11: "typical" gives 31/3 ≈ 10.33, and "weighted"
    /// counts the close twice, giving 42/4 = 10.5.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4.0).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList() // Default to Close
        };
    }
}
