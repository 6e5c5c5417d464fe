using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Produces two series per bar: the volume, and a direction value of 1, -1 or 0 against the
/// previous bar's volume.
/// </summary>
public class VolumeCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "Volume";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        return CalculateIncremental(ohlcData, instance, null, out _);
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        // Started and stopped, but the elapsed time is never read here.
        var stopwatch = Stopwatch.StartNew();

        List<(DateTime Time, double? Value)> volumeValues;
        List<(DateTime Time, double? Value)> directionValues;

        // On the incremental path, cached results are copied into new lists before appending. The
        // previous state's lists are not changed here.
        if (CanCalculateIncrementally(ohlcData, previousState))
        {
            // Incremental: only calculate new candles
            volumeValues = new List<(DateTime, double?)>(previousState!.CachedResults["Volume"]);
            directionValues = new List<(DateTime, double?)>(previousState.CachedResults["Direction"]);

            // Resumes at the last cached bar, which may still be forming, and recalculates it
            // along with any bars not covered by the cache.
            int startIndex = Math.Max(0, previousState.CandleCount - 1);
            int count = ohlcData.Count;
            if (volumeValues.Count > startIndex) volumeValues.RemoveRange(startIndex, volumeValues.Count - startIndex);
            if (directionValues.Count > startIndex) directionValues.RemoveRange(startIndex, directionValues.Count - startIndex);

            for (int i = startIndex; i < count; i++)
            {
                var bar = ohlcData[i];
                double vol = bar.Volume;
                volumeValues.Add((bar.Time, vol));

                // Determine direction
                double direction = 0;
                // The first bar has no predecessor, so its direction stays 0.
                if (i > 0)
                {
                    double prevVol = ohlcData[i - 1].Volume;
                    if (vol > prevVol) direction = 1;        // green
                    else if (vol < prevVol) direction = -1;   // red
                    else direction = 0;                        // neutral/white
                }
                directionValues.Add((bar.Time, direction));
            }

            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            volumeValues = new List<(DateTime, double?)>();
            directionValues = new List<(DateTime, double?)>();

            for (var i = 0; i < ohlcData.Count; i++)
            {
                var bar = ohlcData[i];
                double vol = bar.Volume;
                volumeValues.Add((bar.Time, vol));

                // Determine direction
                double direction = 0;
                // Bar 0 always gets direction 0. For example, volumes 5 then 8 give direction 1 on
                // the second bar, and 8 then 8 give 0.
                if (i > 0)
                {
                    double prevVol = ohlcData[i - 1].Volume;
                    if (vol > prevVol) direction = 1;
                    else if (vol < prevVol) direction = -1;
                    else direction = 0;
                }
                directionValues.Add((bar.Time, direction));
            }

            stopwatch.Stop();
        }

        // Store results in instance — view reads instance.Series["Volume"] and ["Direction"]
        instance.Series["Volume"] = volumeValues;
        instance.Series["Direction"] = directionValues;

        // An empty candle list leaves LastCandleTime at its default.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // These cache keys must match the ones CanCalculateIncrementally checks, or every
                // call falls back to a full calculation.
                ["Volume"] = volumeValues,
                ["Direction"] = directionValues
            },
            StateData = new Dictionary<string, object?>()
        };

        return volumeValues;
    }

    /// <summary>
    /// Incremental calculation needs a prior state that holds both cached series, at least as
    /// many candles as before, and the old last candle still at its place.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        if (previousState == null || !previousState.CachedResults.ContainsKey("Volume") || !previousState.CachedResults.ContainsKey("Direction"))
            return false;

        // Can do incremental if new candles added (always simple moving, no lookback window)
        return ohlcData.Count >= previousState.CandleCount
            && (previousState.CandleCount == 0 || ohlcData[previousState.CandleCount - 1].Time == previousState.LastCandleTime);
    }
}
