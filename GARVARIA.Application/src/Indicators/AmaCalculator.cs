/*
 * Computes an adaptive moving average series from candles. Each value moves toward the current
 * price by a factor that grows with the efficiency ratio of the last PeriodAMA price changes.
 * Calculate passes the instance's stored state to CalculateIncremental and writes back the state
 * it returns. Later calls extend the cached series when CanCalculateIncrementally, SettingsMatch
 * and a zero shift all agree, and recompute from scratch otherwise. Both paths end by optionally
 * shifting the series, storing it in instance.Series["AMA"], and recording the candle count,
 * last-candle data and the settings a later call compares against.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Adaptive Moving Average (AMA) calculator
/// Adjusts smoothing based on market efficiency (ER - Efficiency Ratio)
/// </summary>
public class AmaCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "AMA";

    /// <summary>
    /// The instance's CalculationState is both input and output. Repeated calls on the same
    /// instance can therefore continue from the previous result instead of starting over.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var previousState = instance.CalculationState;
        var values = CalculateIncremental(ohlcData, instance, previousState, out var newState);
        instance.CalculationState = newState;
        return values;
    }

    /// <summary>
    /// Returns one entry per candle, aligned by index and time with ohlcData. Missing inputs fall
    /// back to PeriodAMA 10, FastPeriodEMA 2, SlowPeriodEMA 30, ShiftAMA 0 and Source Open.
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();

        // Get parameters
        var periodAma = Convert.ToInt32(instance.InputValues.GetValueOrDefault("PeriodAMA", 10));
        var fastEma = Convert.ToInt32(instance.InputValues.GetValueOrDefault("FastPeriodEMA", 2));
        var slowEma = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SlowPeriodEMA", 30));
        var shiftAma = Convert.ToInt32(instance.InputValues.GetValueOrDefault("ShiftAMA", 0));
        var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Open")?.ToString() ?? "Open";
        // Enum.Parse here is case-sensitive and throws for a name that is not a PriceSource
        // member, so an unknown Source ends the call instead of reaching the Close fallback in
        // ExtractPrices.
        var source = Enum.Parse<PriceSource>(sourceStr);

        // Calculate smoothing constants for fast and slow EMA
        var fastSC = 2.0 / (fastEma + 1);
        // With the defaults, fastSC = 2/3 ≈ 0.667 and slowSC = 2/31 ≈ 0.0645. These bound the
        // adaptive constant before it is squared.
        var slowSC = 2.0 / (slowEma + 1);

        // Extract prices based on source
        var prices = ExtractPrices(ohlcData, source);
        List<(DateTime time, double? value)> values;

        // Stays 0 on a full pass. In the incremental branch it becomes the first index the cached
        // list does not yet cover.
        int startPos = 0;

        // Incremental calculation, only over an unshifted series kept under the same settings
        if (CanCalculateIncrementally(ohlcData, previousState) && shiftAma == 0
            && SettingsMatch(previousState!, periodAma, fastEma, slowEma, shiftAma, sourceStr))
        {
            // Copying keeps the previous state's list from being appended to, so the old state
            // still matches the old candle count.
            values = new List<(DateTime time, double? value)>(previousState!.CachedResults["AMA"]);
            // CandleCount is the number of candles the cached list covers. With no new candles the
            // loop runs zero times and the copy is returned unchanged.
            startPos = previousState.CandleCount;

            // We need at least periodAma candles
            var totalCandles = ohlcData.Count;

            // Calculate only new candles
            for (var i = startPos; i < totalCandles; i++)
            {
                if (i < periodAma)
                {
                    values.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Get previous AMA value
                var prevAMA = values[i - 1].value ?? prices[i - 1];

                // Calculate ER
                var er = CalculateER(i, prices, periodAma);

                // Adaptive smoothing constant
                var smoothing = er * (fastSC - slowSC) + slowSC;

                // Calculate AMA
                var ama = Math.Pow(smoothing, 2) * (prices[i] - prevAMA) + prevAMA;
                // Same recurrence as the full pass. The entry checks guarantee the cached run
                // reached PeriodAMA candles, so values[i - 1] exists for every new i.
                values.Add((ohlcData[i].Time, ama));
            }

            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            values = new List<(DateTime time, double? value)>();

            for (var i = 0; i < ohlcData.Count; i++)
            {
                if (i < periodAma)
                {
                    // The seed sits at index PeriodAMA - 1 and takes that candle's price. With
                    // PeriodAMA 10, indices 0 to 8 stay null and index 9 holds prices[9].
                    if (i == periodAma - 1)
                    {
                        // First AMA value = first price
                        values.Add((ohlcData[i].Time, prices[i]));
                    }
                    else
                    {
                        values.Add((ohlcData[i].Time, null));
                    }
                    continue;
                }

                // Get previous AMA value
                var prevAMA = values[i - 1].value ?? prices[i - 1];

                // Calculate ER
                var er = CalculateER(i, prices, periodAma);

                // Adaptive smoothing constant
                var smoothing = er * (fastSC - slowSC) + slowSC;

                // Calculate AMA
                var ama = Math.Pow(smoothing, 2) * (prices[i] - prevAMA) + prevAMA;
                // Example with the defaults: ER = 1 gives smoothing 0.667, squared 0.444, so
                // prevAMA 100 and price 110 give 104.44. ER = 0 gives 0.0645, squared ≈ 0.00416,
                // so the line only reaches about 100.04.
                values.Add((ohlcData[i].Time, ama));
            }

            stopwatch.Stop();
        }

        // Apply shift
        if (shiftAma != 0)
        {
            // The shifted series is what gets cached, so a shifted series is never continued
            // incrementally.
            values = ApplyShift(values, shiftAma, ohlcData);
        }

        // Store series
        instance.Series["AMA"] = values;

        // Update state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime time, double? value)>>
            {
                // This is the same list object placed in instance.Series["AMA"]. Only the copy
                // made in the incremental branch keeps a later call from extending it.
                ["AMA"] = values
            },
            StateData = new Dictionary<string, object>
            {
                ["PeriodAMA"] = periodAma,
                ["FastPeriodEMA"] = fastEma,
                ["SlowPeriodEMA"] = slowEma,
                ["ShiftAMA"] = shiftAma,
                ["Source"] = sourceStr,
                ["FastSC"] = fastSC,
                ["SlowSC"] = slowSC,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // An empty candle list leaves LastCandleTime above at its default.
        return values;
    }

    /// <summary>
    /// Checks only the cache and the candle history, not the inputs; CalculateIncremental adds the
    /// settings and zero-shift checks. It needs an AMA cache that reached at least PeriodAMA
    /// candles, a candle list at least as long as the cached one, and an unchanged candle at the
    /// cached last index.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        if (previousState == null || !previousState.CachedResults.ContainsKey("AMA"))
            return false;

        // A run that ended before the seed candle at index PeriodAMA - 1 left no AMA to continue.
        if (previousState.CandleCount < IndicatorStateValue.ToInt32(previousState.StateData["PeriodAMA"]))
            return false;

        var lastCachedCount = previousState.CandleCount;
        // Fewer candles than cached, or another candle or other prices at the old last place, means
        // the history was replaced, trimmed or still forming, so the cache cannot be extended.
        if (ohlcData.Count < lastCachedCount)
            return false;
        // Example: a cache of 100 candles continues only if ohlcData[99] still has the cached last
        // time. A list that dropped its oldest candle moves that time to index 98 and fails here.
        if (lastCachedCount > 0 && ohlcData[lastCachedCount - 1].Time != previousState.LastCandleTime)
            return false;
        if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
            return false;

        return true;
    }

    private static bool SettingsMatch(IndicatorCalculationState state, int periodAma, int fastEma, int slowEma, int shiftAma, string source)
    {
        // All five keys must be present and equal. A state missing any of them counts as a
        // mismatch and forces a full pass.
        return state.StateData.TryGetValue("PeriodAMA", out var period) && IndicatorStateValue.ToInt32(period) == periodAma
            && state.StateData.TryGetValue("FastPeriodEMA", out var fast) && IndicatorStateValue.ToInt32(fast) == fastEma
            && state.StateData.TryGetValue("SlowPeriodEMA", out var slow) && IndicatorStateValue.ToInt32(slow) == slowEma
            && state.StateData.TryGetValue("ShiftAMA", out var shift) && IndicatorStateValue.ToInt32(shift) == shiftAma
            && state.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == source;
    }

    /// <summary>
    /// Divides the net move |p[pos] - p[pos - period]| by the sum of the period single-step moves.
    /// The sum is never below the net move, so the result lies in 0..1. With period 2, prices 1, 2,
    /// 3 give 2/2 = 1, and prices 1, 3, 1 give 0/4 = 0. Callers pass only pos ≥ period.
    /// </summary>
    private double CalculateER(int pos, List<double> prices, int period)
    {
        var direction = Math.Abs(prices[pos] - prices[pos - period]);
        double volatility = 0;

        for (var i = 0; i < period; i++)
        {
            // i runs from 0 to period - 1, so the pairs span indices pos - period through pos, the
            // same span as the net move. Each call costs O(period), making a full pass O(candles ×
            // period).
            volatility += Math.Abs(prices[pos - i] - prices[pos - i - 1]);
        }

        // A flat window has zero volatility. Returning 0 selects the slow constant instead of
        // dividing by zero.
        return volatility != 0 ? direction / volatility : 0;
    }

    /// <summary>
    /// Entry i takes the value computed for i - shift but keeps candle i's own time. With shift 2,
    /// shifted[5] holds values[3] and the first two entries are null. With shift -2, the last two
    /// entries are null.
    /// </summary>
    private List<(DateTime time, double? value)> ApplyShift(
        List<(DateTime time, double? value)> values,
        int shift,
        List<OHLCData> ohlcData)
    {
        if (shift == 0)
            return values;

        var shifted = new List<(DateTime time, double? value)>();
        var count = values.Count;

        for (var i = 0; i < count; i++)
        {
            var sourceIndex = i - shift;
            if (sourceIndex >= 0 && sourceIndex < count)
            {
                // Indexing ohlcData by i relies on values having one entry per candle, which both
                // calculation branches produce.
                shifted.Add((ohlcData[i].Time, values[sourceIndex].value));
            }
            else
            {
                shifted.Add((ohlcData[i].Time, null));
            }
        }

        return shifted;
    }

    /// <summary>
    /// PriceSource members not listed fall back to Close. For High 12, Low 8, Close 11: Typical
    /// 31/3 ≈ 10.33, Weighted 42/4 = 10.5, Median 10.
    /// </summary>
    private List<double> ExtractPrices(List<OHLCData> ohlcData, PriceSource source)
    {
        return source switch
        {
            PriceSource.Open => ohlcData.Select(x => x.Open).ToList(),
            PriceSource.High => ohlcData.Select(x => x.High).ToList(),
            PriceSource.Low => ohlcData.Select(x => x.Low).ToList(),
            PriceSource.Close => ohlcData.Select(x => x.Close).ToList(),
            PriceSource.Typical => ohlcData.Select(x => (x.High + x.Low + x.Close) / 3.0).ToList(),
            PriceSource.Weighted => ohlcData.Select(x => (x.High + x.Low + 2 * x.Close) / 4.0).ToList(),
            PriceSource.Median => ohlcData.Select(x => (x.High + x.Low) / 2.0).ToList(),
            _ => ohlcData.Select(x => x.Close).ToList()
        };
    }

}
