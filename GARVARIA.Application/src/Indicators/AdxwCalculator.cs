/*
 * Computes an ADX-style trend-strength line plus +DI and -DI lines from candles, either from
 * scratch or by resuming from a saved state. Calculate takes the state stored on the instance,
 * hands it to CalculateIncremental and stores the returned state back. CalculateIncremental
 * resumes only when CanCalculateIncrementally accepts the state and its saved period equals the
 * current one; otherwise it rebuilds every series. Both paths put the three series on the instance
 * and into a new state that also holds the running Wilder averages at the last candle. Per-candle
 * true range and directional movement come from CalculateDirectionalMovements, and every smoothing
 * step goes through SmoothedMA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for ADXW (Average Directional Movement Index) using Wilder's smoothing
/// </summary>
public class AdxwCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "ADXW";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var previousState = instance.CalculationState;
        var result = CalculateIncremental(ohlcData, instance, previousState, out var newState);
        instance.CalculationState = newState;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Falls back to 14 when no "Period" input is set; Convert.ToInt32 accepts a boxed number
        // or a numeric string and throws on anything it cannot convert.
        var period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));

        List<(DateTime Time, double? Value)> adxwValues;
        List<(DateTime Time, double? Value)> pdiValues;
        List<(DateTime Time, double? Value)> ndiValues;

        // The running Wilder sums and the last values; both branches leave them at the last candle
        // so the state can continue from there.
        double atr = 0, pds = 0, nds = 0, pdi = 0, ndi = 0, adxw = 0;

        // Averages saved under a different period cannot be continued, so a period change forces
        // the full branch even when the candles still match.
        if (CanCalculateIncrementally(ohlcData, previousState)
            && IndicatorStateValue.ToInt32(previousState!.StateData["Period"]) == period)
        {
            // Incremental calculation
            adxwValues = new List<(DateTime, double?)>(previousState!.CachedResults["ADXW"]);
            // The cached lists are copied, so appending new candles does not change the lists held
            // by the previous state.
            pdiValues = new List<(DateTime, double?)>(previousState!.CachedResults["PDI"]);
            ndiValues = new List<(DateTime, double?)>(previousState!.CachedResults["NDI"]);

            atr = IndicatorStateValue.ToDouble(previousState.StateData["ATR"]);
            pds = IndicatorStateValue.ToDouble(previousState.StateData["PDS"]);
            nds = IndicatorStateValue.ToDouble(previousState.StateData["NDS"]);
            pdi = IndicatorStateValue.ToDouble(previousState.StateData["PDI"]);
            ndi = IndicatorStateValue.ToDouble(previousState.StateData["NDI"]);
            adxw = IndicatorStateValue.ToDouble(previousState.StateData["ADXW"]);

            // Candles before the old count already have values in the copied lists, so only
            // appended candles are processed. CanCalculateIncrementally has already checked that
            // the old last candle is unchanged.
            int startIndex = previousState.CandleCount;
            int endIndex = ohlcData.Count;

            for (int i = startIndex; i < endIndex; i++)
            {
                if (i < 1)
                {
                    adxwValues.Add((ohlcData[i].Time, null));
                    pdiValues.Add((ohlcData[i].Time, null));
                    ndiValues.Add((ohlcData[i].Time, null));
                    continue;
                }

                var (tr, pdm, ndm) = CalculateDirectionalMovements(ohlcData, i);

                if (i < period + 1)
                {
                    adxwValues.Add((ohlcData[i].Time, null));
                    pdiValues.Add((ohlcData[i].Time, null));
                    ndiValues.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Wilder's smoothing
                atr = SmoothedMA(period, atr, tr);
                pds = SmoothedMA(period, pds, pdm);
                nds = SmoothedMA(period, nds, ndm);

                // Each DI is its smoothed movement as a percentage of smoothed true range, e.g.
                // pds 0.5 and atr 2 give pdi 25. A zero atr (no price range at all) yields 0
                // instead of a division by zero.
                pdi = atr != 0 ? 100 * (pds / atr) : 0;
                ndi = atr != 0 ? 100 * (nds / atr) : 0;

                var diSum = pdi + ndi;
                // DX is the DI gap as a share of the DI sum, e.g. pdi 25 and ndi 15 give 100 * 10
                // / 40 = 25; when both DIs are 0 the result is 0.
                var di = diSum != 0 ? 100 * Math.Abs((pdi - ndi) / diSum) : 0;

                // ADXW is DX smoothed with the same period as the other averages.
                adxw = SmoothedMA(period, adxw, di);

                adxwValues.Add((ohlcData[i].Time, adxw));
                pdiValues.Add((ohlcData[i].Time, pdi));
                ndiValues.Add((ohlcData[i].Time, ndi));
            }

            stopwatch.Stop();
        }
        else
        {
            // Full calculation
            adxwValues = new List<(DateTime, double?)>();
            pdiValues = new List<(DateTime, double?)>();
            ndiValues = new List<(DateTime, double?)>();

            // These lists are filled from index 1 onward, so at i == period each holds exactly
            // period values for the seed average.
            var tr = new List<double>();
            var pdm = new List<double>();
            var ndm = new List<double>();

            for (int i = 0; i < ohlcData.Count; i++)
            {
                if (i == 0)
                {
                    adxwValues.Add((ohlcData[i].Time, null));
                    pdiValues.Add((ohlcData[i].Time, null));
                    ndiValues.Add((ohlcData[i].Time, null));
                    continue;
                }

                var (trValue, pdmValue, ndmValue) = CalculateDirectionalMovements(ohlcData, i);
                tr.Add(trValue);
                pdm.Add(pdmValue);
                ndm.Add(ndmValue);

                // Candles 1 to period - 1 only add to the seed lists and output nulls.
                if (i < period)
                {
                    // Not enough data yet
                    adxwValues.Add((ohlcData[i].Time, null));
                    pdiValues.Add((ohlcData[i].Time, null));
                    ndiValues.Add((ohlcData[i].Time, null));
                }
                else if (i == period)
                {
                    // First value - use SMA
                    atr = tr.Sum() / period;
                    pds = pdm.Sum() / period;
                    nds = ndm.Sum() / period;

                    pdi = atr != 0 ? 100 * (pds / atr) : 0;
                    ndi = atr != 0 ? 100 * (nds / atr) : 0;

                    var diSum = pdi + ndi;
                    var di = diSum != 0 ? 100 * Math.Abs((pdi - ndi) / diSum) : 0;
                    adxw = di;  // First ADXW equals first DI

                    adxwValues.Add((ohlcData[i].Time, null));  // First period has no ADXW
                    pdiValues.Add((ohlcData[i].Time, pdi));
                    ndiValues.Add((ohlcData[i].Time, ndi));
                }
                else
                {
                    // Wilder's smoothing for subsequent values
                    atr = SmoothedMA(period, atr, trValue);
                    pds = SmoothedMA(period, pds, pdmValue);
                    nds = SmoothedMA(period, nds, ndmValue);

                    pdi = atr != 0 ? 100 * (pds / atr) : 0;
                    ndi = atr != 0 ? 100 * (nds / atr) : 0;

                    var diSum = pdi + ndi;
                    var di = diSum != 0 ? 100 * Math.Abs((pdi - ndi) / diSum) : 0;
                    adxw = SmoothedMA(period, adxw, di);

                    adxwValues.Add((ohlcData[i].Time, adxw));
                    pdiValues.Add((ohlcData[i].Time, pdi));
                    ndiValues.Add((ohlcData[i].Time, ndi));
                }
            }

            stopwatch.Stop();
        }

        // The same list instances also go into the new state's CachedResults, so the instance and
        // the state share them until the next resume copies them.
        instance.Series["ADXW"] = adxwValues;
        instance.Series["PDI"] = pdiValues;
        instance.Series["NDI"] = ndiValues;

        // Create new calculation state
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["ADXW"] = adxwValues,
                ["PDI"] = pdiValues,
                ["NDI"] = ndiValues
            },
            StateData = new Dictionary<string, object>
            {
                ["Period"] = period,
                ["ATR"] = atr,
                ["PDS"] = pds,
                ["NDS"] = nds,
                ["PDI"] = pdi,
                ["NDI"] = ndi,
                ["ADXW"] = adxw,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // Only the ADXW series is returned; +DI and -DI are reachable through instance.Series or
        // the state.
        return adxwValues;
    }

    /// <summary>
    /// Checks that a cached ADXW result exists, that the candle count did not shrink and that the
    /// old last candle is still at its place with the same prices. The period is compared by
    /// CalculateIncremental.
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Without a cached ADXW series there is no list to append to, so the full branch is taken.
        if (previousState == null || !previousState.CachedResults.ContainsKey("ADXW"))
            return false;

        // A run that ended before its first full window left no averages to continue from.
        if (previousState.CandleCount <= IndicatorStateValue.ToInt32(previousState.StateData["Period"]))
            return false;

        int previousCount = previousState.CandleCount;
        if (ohlcData.Count < previousCount)
            return false; // Data was replaced/truncated
        // Checks that the candle at the old last position still has the saved time, which catches
        // a history that was shifted or swapped while its count stayed the same or grew.
        if (previousCount > 0 && ohlcData[previousCount - 1].Time != previousState.LastCandleTime)
            return false; // Data was replaced
        if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
            return false; // Last candle changed

        return true;
    }

    private (double tr, double pdm, double ndm) CalculateDirectionalMovements(List<OHLCData> ohlcData, int i)
    {
        // True Range
        var h1 = ohlcData[i].High;
        var l1 = ohlcData[i].Low;
        var h2 = ohlcData[i - 1].High;
        var l2 = ohlcData[i - 1].Low;
        var pc = ohlcData[i - 1].Close;

        // True range is the largest of high - low, |high - prevClose| and |low - prevClose|, e.g.
        // high 12, low 10, prevClose 9 give max(2, 3, 1) = 3.
        var tr = Math.Max(Math.Max(h1 - l1, Math.Abs(h1 - pc)), Math.Abs(l1 - pc));

        // Directional Movement
        var up = h1 - h2;
        var down = l2 - l1;

        // Avoid negative values
        if (up < 0) up = 0;
        if (down < 0) down = 0;

        double plusDm, minusDm;

        // Only the larger of the two moves counts. Equal moves, including both being 0, count for
        // neither side. Example: up 3 and down 1 give +DM 3 and -DM 0.
        if (up == down)
        {
            plusDm = 0;
            minusDm = 0;
        }
        else if (up < down)
        {
            plusDm = 0;
            minusDm = down;
        }
        else
        {
            plusDm = up;
            minusDm = 0;
        }

        return (tr, plusDm, minusDm);
    }

    /// <summary>
    /// Example: period 14, prev 2, current 3.4 gives (2 * 13 + 3.4) / 14 = 2.1. With period 1 the
    /// result is just the current value.
    /// </summary>
    private double SmoothedMA(int period, double prevSmoothed, double currentValue)
    {
        // Wilder's smoothing: (prev * (period - 1) + current) / period
        return (prevSmoothed * (period - 1) + currentValue) / period;
    }
}
