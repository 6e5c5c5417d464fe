/*
 * Computes a rainbow oscillator. Simple moving averages of the chosen price, with periods 2
 * through Levels+1, form a band, and each candle's price is placed relative to the band's
 * midpoint, scaled by the band's width and multiplied by 100. CalculateIncremental does all the
 * work, Calculate forwards to it without state, and CanCalculateIncrementally always answers
 * false. The result is stored in instance.Series under RainbowOsc and cached in the returned
 * state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public class RainbowOscillatorCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "RainbowOscillator";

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

            // Levels defaults to 10 and sets how many moving averages the band holds. Unlike the
            // rainbow moving average, these are parallel SMAs of the price, not SMAs of SMAs.
            var levels = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Levels", 10));
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
            var sourceData = ExtractSourceData(ohlcData, source);

            // Generate rainbow MAs (SMA with periods 2 through levels+1)
            var rainbowMAs = new List<double[]>();

            for (var p = 2; p <= levels + 1; p++)
            {
                var values = new double[ohlcData.Count];
                for (var i = 0; i < ohlcData.Count; i++)
                {
                    // NaN marks the first p-1 candles of each SMA, where the window would start
                    // before candle 0.
                    if (i < p - 1)
                    {
                        values[i] = double.NaN;
                        continue;
                    }

                    var sum = 0.0;
                    for (var j = i - p + 1; j <= i; j++)
                        sum += sourceData[j];
                    values[i] = sum / p;
                }

                rainbowMAs.Add(values);
            }

            // Calculate rainbow oscillator value
            var result = new List<(DateTime Time, double? Value)>();

            for (var i = 0; i < ohlcData.Count; i++)
            {
                // Candle Levels is the first one where the longest SMA (period Levels+1) is
                // filled, so from there on every band member is present and the NaN filter drops
                // nothing. With Levels 10, the first 10 values are null.
                if (i < levels)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                var rainbowValues = rainbowMAs
                    .Select(row => row[i])
                    .Where(v => !double.IsNaN(v))
                    .ToList();

                // The band is empty only when Levels is below 1, because then no SMA is built.
                if (rainbowValues.Count == 0)
                {
                    result.Add((ohlcData[i].Time, null));
                    continue;
                }

                var highest = rainbowValues.Max();
                var lowest = rainbowValues.Min();
                var mid = (highest + lowest) / 2.0;
                // The 0.0001 keeps the divisor non-zero when every SMA is equal. Example: highest
                // 110, lowest 100, mid 105 and price 112 give 7/10.0001*100 ≈ 70. A price at the
                // top or bottom of the band gives about +50 or -50.
                var oscillator = ((sourceData[i] - mid) / (highest - lowest + 0.0001)) * 100.0;
                result.Add((ohlcData[i].Time, oscillator));
            }

            instance.Series["RainbowOsc"] = result;

            sw.Stop();
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
                {
                    ["RainbowOsc"] = result
                },
                StateData = new Dictionary<string, object>()
            };

            return result;
        }

        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            return false; // Multi-pass algorithm
        }

        private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            return source.ToLower() switch
            {
                "open" => ohlcData.Select(c => c.Open).ToList(),
                "high" => ohlcData.Select(c => c.High).ToList(),
                "low" => ohlcData.Select(c => c.Low).ToList(),
                "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3.0).ToList(),
                "weighted" => ohlcData.Select(c => (c.High + c.Low + 2.0 * c.Close) / 4.0).ToList(),
                "median" => ohlcData.Select(c => (c.High + c.Low) / 2.0).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }
    }
}
