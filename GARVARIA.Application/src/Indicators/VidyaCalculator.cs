/*
 * Computes VIDYA, an exponential average whose per-candle weight is 2/(PeriodEMA+1) scaled by the
 * absolute Chande momentum of the last PeriodCMO changes. A previous state is reused when three
 * conditions hold: the history only grew, the last-candle checks pass, and the periods and source
 * are unchanged. In that case the cached values are copied and only the new candles are computed;
 * otherwise the whole series is rebuilt. Both paths give the first PeriodEMA+PeriodCMO-1 candles
 * the raw source value. Each call stores the settings and last candle in StateData for the next
 * check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Variable Index Dynamic Average (VIDYA) Indicator Calculator
    /// </summary>
    public class VidyaCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "VIDYA";

        /// <summary>
        /// Passes no state, so this always takes the full path.
        /// </summary>
        public List<(DateTime Time, double? Value)> Calculate(
            List<OHLCData> ohlcData,
            IndicatorInstance instance)
        {
            var results = CalculateIncremental(ohlcData, instance, null, out _);
            instance.Series["VIDYA"] = results;
            return results;
        }

        public List<(DateTime Time, double? Value)> CalculateIncremental(
            List<OHLCData> ohlcData,
            IndicatorInstance instance,
            IndicatorCalculationState? previousState,
            out IndicatorCalculationState newState)
        {
            var stopwatch = Stopwatch.StartNew();

            var periodCMO = Convert.ToInt32(instance.InputValues.GetValueOrDefault("PeriodCMO", 9));
            var periodEMA = Convert.ToInt32(instance.InputValues.GetValueOrDefault("PeriodEMA", 12));
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

            var sourceData = ExtractSourceData(ohlcData, source);
            // The default PeriodEMA of 12 gives 2/13 ≈ 0.154.
            double smoothFactor = 2.0 / (1 + periodEMA);

            List<(DateTime time, double? value)> results;

            // Check if we can do incremental calculation
            if (CanCalculateIncrementally(ohlcData, previousState) && SettingsMatch(previousState!, periodCMO, periodEMA, source))
            {
                // Copies the cached list, so appending new values leaves the previous state's list
                // unchanged.
                results = new List<(DateTime, double?)>(previousState!.CachedResults["VIDYA"]);
                
                // Only compute new candles
                int firstNew = previousState.CandleCount;
                // Appending from the old count relies on the cache holding exactly CandleCount
                // entries, one per candle, so that results[i - 1] belongs to candle i - 1. For
                // example, with 100 cached values and 102 candles now, only indices 100 and 101
                // are computed.
                int lastNew = ohlcData.Count;
                
                for (int i = firstNew; i < lastNew; i++)
                {
                    if (i < periodEMA + periodCMO - 1)
                    {
                        results.Add((ohlcData[i].Time, sourceData[i]));
                    }
                    else
                    {
                        double cmo = Math.Abs(CalculateCMO(sourceData, i, periodCMO));
                        double prevVIDYA = results[i - 1].value ?? sourceData[i];
                        // |CMO| lies in 0..1, so the effective weight ranges from 0 (the value is
                        // held) up to smoothFactor. For example, a CMO of 0.5 with 2/13 gives a
                        // weight of ≈ 0.077: new = 0.077·source + 0.923·previous.
                        double vidya = (sourceData[i] * smoothFactor * cmo) + (prevVIDYA * (1 - smoothFactor * cmo));
                        results.Add((ohlcData[i].Time, vidya));
                    }
                }
                
                stopwatch.Stop();
            }
            else
            {
                // Full calculation
                results = CalculateVIDYAFull(ohlcData, sourceData, periodCMO, periodEMA, smoothFactor);
                stopwatch.Stop();
            }

            // The periods and source are saved in StateData so a later call can tell whether the
            // inputs changed before it reuses the cache.
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>>
                {
                    ["VIDYA"] = results
                },
                StateData = new Dictionary<string, object>
                {
                    ["PeriodCMO"] = periodCMO,
                    ["PeriodEMA"] = periodEMA,
                    ["Source"] = source,
                    ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                }
            };

            instance.Series["VIDYA"] = results;
            return results;
        }

        public bool CanCalculateIncrementally(
            List<OHLCData> ohlcData,
            IndicatorCalculationState? previousState)
        {
            // Reuse is refused in four cases: there is no cached VIDYA list, the history shrank,
            // the candle at the old last index no longer has the saved time, or
            // IndicatorStateValue.SameLastCandle rejects the state.
            if (previousState == null || !previousState.CachedResults.ContainsKey("VIDYA"))
                return false;

            int prevCount = previousState.CandleCount;
            if (ohlcData.Count < prevCount)
                return false;

            // A previous count of 0 skips the time check.
            if (prevCount > 0 && ohlcData[prevCount - 1].Time != previousState.LastCandleTime)
                return false;
            if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false;

            return true;
        }

        private static bool SettingsMatch(IndicatorCalculationState state, int periodCMO, int periodEMA, string source)
        {
            // Source is compared as an exact, case-sensitive string, so "close" after "Close"
            // forces a full rebuild even though both extract the same data.
            return state.StateData != null
                && state.StateData.TryGetValue("PeriodCMO", out var prevCMO) && IndicatorStateValue.ToInt32(prevCMO) == periodCMO
                && state.StateData.TryGetValue("PeriodEMA", out var prevEMA) && IndicatorStateValue.ToInt32(prevEMA) == periodEMA
                && state.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == source;
        }

        #region Private Methods

        private List<(DateTime, double?)> CalculateVIDYAFull(
            List<OHLCData> ohlcData,
            List<double> sourceData,
            int periodCMO,
            int periodEMA,
            double smoothFactor)
        {
            var results = new List<(DateTime, double?)>();
            // With the defaults of 12 and 9, indices 0..19 hold raw source values and index 20 is
            // the first smoothed one. The i < Count guard handles histories shorter than that.
            int minPosition = periodEMA + periodCMO - 1;

            // Add initial values
            for (int i = 0; i < minPosition && i < ohlcData.Count; i++)
            {
                results.Add((ohlcData[i].Time, sourceData[i]));
            }

            // Calculate using Chande's formula with CMO
            for (int i = minPosition; i < ohlcData.Count; i++)
            {
                double cmo = Math.Abs(CalculateCMO(sourceData, i, periodCMO));
                double prevVIDYA = results[i - 1].Item2 ?? sourceData[i];
                double vidya = (sourceData[i] * smoothFactor * cmo) + (prevVIDYA * (1 - smoothFactor * cmo));

                results.Add((ohlcData[i].Time, vidya));
            }

            return results;
        }

        private double CalculateCMO(List<double> data, int position, int period)
        {
            // Returns 0 when fewer than period earlier values exist, since the loop reads
            // data[position - period]. A CMO of 0 holds VIDYA at its previous value.
            if (position < period || position >= data.Count)
                return 0;

            double sumUp = 0;
            double sumDown = 0;

            for (int i = 0; i < period; i++)
            {
                // For example, with period 3 and changes +2, +1, -1: up is 3, down is 1, and CMO
                // is (3-1)/4 = 0.5. Zero changes add to neither sum.
                double diff = data[position - i] - data[position - i - 1];
                if (diff > 0)
                    sumUp += diff;
                else
                    sumDown += -diff;
            }

            double divisor = sumUp + sumDown;
            // A flat window returns 0 instead of dividing by zero.
            return divisor == 0 ? 0 : (sumUp - sumDown) / divisor;
        }

        private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            // Matching is case-insensitive, and any unknown name falls back to Close.
            return source.ToLower() switch
            {
                "open" => ohlcData.Select(c => c.Open).ToList(),
                "high" => ohlcData.Select(c => c.High).ToList(),
                "low" => ohlcData.Select(c => c.Low).ToList(),
                "close" => ohlcData.Select(c => c.Close).ToList(),
                "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
                "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4).ToList(),
                "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }

        #endregion
    }
}
