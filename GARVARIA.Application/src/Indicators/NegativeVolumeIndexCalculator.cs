using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Negative Volume Index calculator
    /// Tracks price changes on days when volume decreases, showing where smart money is active
    /// </summary>
    public class NegativeVolumeIndexCalculator : IIndicatorCalculatorEnhanced
    {
        public string IndicatorType => "NegativeVolumeIndex";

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
            var stopwatch = Stopwatch.StartNew();

            // Extract parameters from inputs
            var sourceStr = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

            // Extract source data
            var sourceData = ExtractSourceData(ohlcData, sourceStr);

            // Calculate Negative Volume Index
            // NVI = Previous NVI + (if Volume < Previous Volume) * ((Close - Previous Close) / Previous Close × Previous NVI)
            var resultSeries = new List<(DateTime time, double? value)>();

            // The index starts at 1000 on the first bar and every change is a percentage of the
            // running value.
            double nvi = 1000.0; // Starting value
            // Empty data yields an empty series.
            if (ohlcData.Count > 0)
                resultSeries.Add((ohlcData[0].Time, nvi));

            for (int i = 1; i < ohlcData.Count; i++)
            {
                // Bars with equal or higher volume carry the previous value forward unchanged.
                if (ohlcData[i].Volume < ohlcData[i - 1].Volume)
                {
                    // Only calculate when volume decreases
                    if (ohlcData[i - 1].Close != 0)
                    {
                        // A 2% rise in the source on a lower-volume bar takes 1000 to 1020.
                        nvi += ((sourceData[i] - sourceData[i - 1]) / sourceData[i - 1]) * nvi;
                    }
                }
                resultSeries.Add((ohlcData[i].Time, nvi));
            }

            // Writes only its own key and does not clear other series.
            instance.Series["NVI"] = resultSeries;

            stopwatch.Stop();

            // Create new state
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime time, double? value)>>
                {
                    ["NVI"] = resultSeries
                },
                StateData = new Dictionary<string, object>()
            };

            return resultSeries;
        }

        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
        {
            // Each value depends on every earlier bar, so the full series is always recomputed.
            return false; // NVI is cumulative, needs full recalc
        }

        private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            // Matched case-insensitively; any unknown name falls back to Close.
            return source.ToLower() switch
            {
                "open" => ohlcData.Select(c => c.Open).ToList(),
                "high" => ohlcData.Select(c => c.High).ToList(),
                "low" => ohlcData.Select(c => c.Low).ToList(),
                "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
                "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
                "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }
    }
}
