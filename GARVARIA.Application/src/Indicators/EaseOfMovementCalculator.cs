/*
 * Computes Ease of Movement in two passes over the candles. The first pass gives a raw value per
 * candle from the change in midpoint, scaled by range over volume. The second takes a trailing
 * average of those raw values. Every call recomputes everything and ignores any previous state.
 * The result is stored under "EOM" both on the instance and in the returned state.
 */
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Ease of Movement (EOM) relates price change to volume.
/// Formula: EOM = ((High + Low)/2 - Prior(High + Low)/2) * (High - Low) / Volume
/// Measures price movement per unit of volume.
/// </summary>
public class EaseOfMovementCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "EaseOfMovement";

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
        var sw = Stopwatch.StartNew();

        int periods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 14));

        // Calculate raw EOM values
        var rawEOM = new List<double?>();
        // Keeps rawEOM aligned with candle indexes; the first candle has no prior bar to compare
        // with.
        rawEOM.Add(null); // First value

        for (int i = 1; i < ohlcData.Count; i++)
        {
            var current = ohlcData[i];
            var prev = ohlcData[i - 1];

            double midPointMove = ((current.High + current.Low) / 2) - ((prev.High + prev.Low) / 2);
            double range = current.High - current.Low;

            // Avoid division by zero
            if (range == 0 || current.Volume == 0)
            {
                // Bars with zero range or zero volume get null, and the averaging pass below
                // leaves them out.
                rawEOM.Add(null);
            }
            else
            {
                double boxRatio = current.Volume / range;
                // Dividing by Volume / range equals midPointMove * range / Volume. For example,
                // high 12 and low 10 after high 11 and low 9 gives a move of 1 and a range of 2;
                // with volume 1000 the raw value is 0.002.
                rawEOM.Add(midPointMove / boxRatio);
            }
        }

        // Calculate SMA of EOM for smoothing
        var results = new List<(DateTime, double?)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Output starts at index periods so the window never reaches the null at index 0; with
            // 14 periods the first value averages raw indexes 1 to 14.
            if (i < periods)
            {
                results.Add((ohlcData[i].Time, null));
            }
            else
            {
                double sum = 0;
                int valid = 0;
                for (int j = i - periods + 1; j <= i; j++)
                {
                    if (rawEOM[j].HasValue)
                    {
                        sum += rawEOM[j].Value;
                        valid++;
                    }
                }
                // Divides by the count of non-null raw values, not by periods, so missing bars
                // shorten the average; a window with none yields null.
                results.Add((ohlcData[i].Time, valid > 0 ? sum / valid : null));
            }
        }

        instance.Series["EOM"] = results;
        sw.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>> { ["EOM"] = results },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    /// <summary>
    /// Always false, so every update takes the full path above.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // EOM needs full recalculation due to the lookback
        return false;
    }
}
