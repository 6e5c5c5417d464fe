using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// DeMarker (Developing Demand) indicator calculator.
/// Measures the demand for an asset by comparing the most recent high and low
/// to the prior period's high and low.
/// Formula:
/// - DeMax = High - Previous High (if positive, else 0)
/// - DeMin = Previous Low - Low (if positive, else 0)
/// - DeMarker = MA(DeMax, period) / (MA(DeMax, period) + MA(DeMin, period))
/// Range: 0 to 1
/// Overbought: >= 0.7, Oversold: <= 0.3
/// </summary>
public class DeMarkerCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// This string has to equal the Type in DeMarkerDefinition so the calculator gets matched to
    /// its definition.
    /// </summary>
    public string IndicatorType => "DeMarker";

    /// <summary>
    /// Goes through the incremental path with no prior state, which forces a full recalculation
    /// every time.
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["DeMarker"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();

        // Falls back to 14 when the input is missing; Convert.ToInt32 accepts boxed numbers as
        // well as numeric strings.
        int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Period", 14));

        List<(DateTime Time, double? Value)> results;
        double avgDeMax = 0;
        double avgDeMin = 0;

        // Check if we can do incremental calculation
        if (CanCalculateIncrementally(ohlcData, previousState)
            && IndicatorStateValue.ToInt32(previousState!.StateData["Period"]) == period)
        {
            // Use cached results and continue from where we left off
            results = new List<(DateTime, double?)>(previousState!.CachedResults["DeMarker"]);

            // Get cached moving averages from state
            avgDeMax = IndicatorStateValue.ToDouble(previousState.StateData["AvgDeMax"]);
            avgDeMin = IndicatorStateValue.ToDouble(previousState.StateData["AvgDeMin"]);

            // Calculate only for new candles
            int startIndex = previousState.CandleCount;

            // Resumes after the last cached candle; the running averages loaded above already
            // include every bar before startIndex.
            for (int i = startIndex; i < ohlcData.Count; i++)
            {
                if (i == 0)
                {
                    results.Add((ohlcData[i].Time, null));
                    continue;
                }

                // Calculate DeMax and DeMin for current bar
                double deMax = ohlcData[i].High > ohlcData[i - 1].High
                    ? ohlcData[i].High - ohlcData[i - 1].High
                    : 0;

                double deMin = ohlcData[i - 1].Low > ohlcData[i].Low
                    ? ohlcData[i - 1].Low - ohlcData[i].Low
                    : 0;

                // When the previous run had fewer than period candles, the averages were never
                // seeded, so from i == period this smooths from zero instead of a simple average.
                // The full path seeds with a simple average at i == period.
                if (i < period)
                {
                    results.Add((ohlcData[i].Time, null));
                }
                else
                {
                    // Update moving averages using EMA-like calculation
                    avgDeMax = ((avgDeMax * (period - 1)) + deMax) / period;
                    avgDeMin = ((avgDeMin * (period - 1)) + deMin) / period;

                    // Calculate DeMarker
                    double sum = avgDeMax + avgDeMin;
                    // With no movement in either direction, both averages are zero and the result
                    // is 0 instead of a division by zero.
                    double demarker = sum != 0 ? avgDeMax / sum : 0;

                    results.Add((ohlcData[i].Time, demarker));
                }
            }

            sw.Stop();
        }
        else
        {
            // Full recalculation needed
            results = CalculateDeMarkerFull(ohlcData, period, out avgDeMax, out avgDeMin);
            sw.Stop();
        }

        // Create new state for next update
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["DeMarker"] = results
            },
            StateData = new Dictionary<string, object>
            {
                ["AvgDeMax"] = avgDeMax,
                ["AvgDeMin"] = avgDeMin,
                ["Period"] = period,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        // Store in instance
        instance.Series["DeMarker"] = results;

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Without the cached series and both running averages, there is nothing to continue from.
        if (previousState == null || !previousState.CachedResults.ContainsKey("DeMarker"))
            return false;

        // Check if state data exists
        if (!((Dictionary<string, object>)previousState.StateData).ContainsKey("AvgDeMax") ||
            !((Dictionary<string, object>)previousState.StateData).ContainsKey("AvgDeMin"))
            return false;

        // A run that ended before its first full window left no averages to continue from.
        if (previousState.CandleCount <= IndicatorStateValue.ToInt32(previousState.StateData["Period"]))
            return false;

        int previousCandleCount = previousState.CandleCount;
        int currentCandleCount = ohlcData.Count;

        // Check if candles were added (not replaced or removed)
        if (currentCandleCount < previousCandleCount)
            return false;

        // If too many new candles added, full recalculation might be more efficient
        if (currentCandleCount > previousCandleCount + 100)
            return false;

        // Verify that existing candles haven't changed
        if (previousCandleCount > 0 && currentCandleCount > 0)
        {
            // Only the candle at the old last position is checked, by time and prices. Changes to
            // earlier candles are not detected.
            var lastCachedTime = ohlcData[previousCandleCount - 1].Time;
            var storedLastTime = previousState.LastCandleTime;

            if (lastCachedTime != storedLastTime || !IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false; // Last candle changed
        }

        return true;
    }

    private List<(DateTime Time, double? Value)> CalculateDeMarkerFull(List<OHLCData> ohlcData, int period, out double avgDeMax, out double avgDeMin)
    {
        var result = new List<(DateTime Time, double? Value)>();
        avgDeMax = 0;
        avgDeMin = 0;

        // Too few candles for even one value, so every point is null.
        if (ohlcData.Count < period)
        {
            for (int i = 0; i < ohlcData.Count; i++)
            {
                result.Add((ohlcData[i].Time, null));
            }
            return result;
        }

        // Calculate DeMax and DeMin for all bars
        var deMax = new double[ohlcData.Count];
        var deMin = new double[ohlcData.Count];

        deMax[0] = 0;
        deMin[0] = 0;
        result.Add((ohlcData[0].Time, null));

        for (int i = 1; i < ohlcData.Count; i++)
        {
            deMax[i] = ohlcData[i].High > ohlcData[i - 1].High
                ? ohlcData[i].High - ohlcData[i - 1].High
                : 0;

            deMin[i] = ohlcData[i - 1].Low > ohlcData[i].Low
                ? ohlcData[i - 1].Low - ohlcData[i].Low
                : 0;

            if (i < period)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else if (i == period)
            {
                // First average calculation
                double sumDeMax = 0;
                double sumDeMin = 0;
                // The seed averages bars 1..period: bar 0 has no previous bar, so its zero is left
                // out. Example: with period 14, the first value is at index 14 and uses
                // deMax[1..14].
                for (int j = 1; j <= period; j++)
                {
                    sumDeMax += deMax[j];
                    sumDeMin += deMin[j];
                }
                avgDeMax = sumDeMax / period;
                avgDeMin = sumDeMin / period;

                double sum = avgDeMax + avgDeMin;
                double demarker = sum != 0 ? avgDeMax / sum : 0;
                result.Add((ohlcData[i].Time, demarker));
            }
            else
            {
                // EMA-like update
                avgDeMax = ((avgDeMax * (period - 1)) + deMax[i]) / period;
                avgDeMin = ((avgDeMin * (period - 1)) + deMin[i]) / period;

                double sum = avgDeMax + avgDeMin;
                double demarker = sum != 0 ? avgDeMax / sum : 0;
                result.Add((ohlcData[i].Time, demarker));
            }
        }

        return result;
    }
}
