using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Calculator for Commodity Channel Index (CCI) indicator
/// </summary>
public class CciCalculator : IIndicatorCalculatorEnhanced
{
    /// <summary>
    /// Gets the indicator type identifier
    /// </summary>
    public string IndicatorType => "CCI";

    /// <summary>
    /// Calculates the Commodity Channel Index
    /// </summary>
    /// <param name="ohlcData">OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <returns>CCI values with timestamps</returns>
    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // For backward compatibility, call the enhanced version without caching
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        // Calculate passes no previous state, so it always does a full calculation and discards
        // the new state.
        return result;
    }

    /// <summary>
    /// Calculates CCI with incremental calculation support
    /// </summary>
    /// <param name="ohlcData">Complete OHLC candle data</param>
    /// <param name="instance">Indicator instance containing input values</param>
    /// <param name="previousState">Previous calculation state, or null for full calculation</param>
    /// <param name="newState">New calculation state to be stored</param>
    /// <returns>CCI values with timestamps</returns>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState previousState,
        out IndicatorCalculationState newState)
    {
        // Timing is only used for the debug output below.
        Stopwatch sw = Stopwatch.StartNew();

        // Get input parameters
        var length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 20));

        // Extract typical prices (High + Low + Close) / 3
        List<double> typicalPrices = new List<double>(ohlcData.Count);
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // The typical price is the mean of high, low and close. For example, high 12, low 9
            // and close 9 give 10.
            double typicalPrice = (ohlcData[i].High + ohlcData[i].Low + ohlcData[i].Close) / 3.0;
            typicalPrices.Add(typicalPrice);
        }

        // Check if we can use incremental calculation
        bool canUseIncremental = CanCalculateIncrementally(ohlcData, previousState)
            && previousState.StateData.TryGetValue("Length", out var prevLength) && IndicatorStateValue.ToInt32(prevLength) == length;

        // Both branches fill this list, and it is then stored in the instance, in the new state
        // and returned.
        List<(DateTime time, double? value)> result;

        // The incremental branch copies the cached values, so the earlier state's list is not
        // changed by the appends below.
        if (canUseIncremental && previousState != null)
        {
            // INCREMENTAL CALCULATION: Reuse previous results and calculate only new candles
            result = new List<(DateTime time, double? value)>(previousState.CachedResults["CCI"]);

            // Cached results are assumed to cover indices 0 to previousCount-1 in order. New
            // values are appended from previousCount, so counts equal to before add nothing.
            int previousCount = previousState.CandleCount;
            int currentCount = ohlcData.Count;
            int newCandleCount = currentCount - previousCount;

            Debug.WriteLine($"CCI: Calculating {newCandleCount} new candles incrementally (from index {previousCount} to {currentCount - 1})");

            // Calculate only for new candles
            for (int i = previousCount; i < currentCount; i++)
            {
                // The first length-1 candles have too little history for a full window and stay
                // null, as in the full calculation.
                if (i < length - 1)
                {
                    result.Add((ohlcData[i].Time, null));
                }
                else
                {
                    // Calculate Simple Moving Average of typical price
                    double sum = 0;
                    for (int j = 0; j < length; j++)
                    {
                        // The window ends at the current candle and looks back length-1 candles.
                        // Because typical prices are rebuilt for all candles, older values are
                        // available.
                        sum += typicalPrices[i - j];
                    }
                    double sma = sum / length;

                    // Calculate Mean Deviation
                    double deviationSum = 0;
                    for (int j = 0; j < length; j++)
                    {
                        deviationSum += Math.Abs(typicalPrices[i - j] - sma);
                    }
                    double meanDeviation = deviationSum / length;

                    // Calculate CCI
                    // CCI = (Typical Price - SMA) / (0.015 * Mean Deviation)
                    double? cciValue;
                    if (meanDeviation == 0)
                    {
                        // A flat window, where every typical price is equal, gives zero instead of
                        // dividing by zero.
                        cciValue = 0; // Avoid division by zero
                    }
                    else
                    {
                        // 0.015 is the usual CCI scaling constant. For example, with length 3 and
                        // prices 10, 11, 12: SMA 11, mean deviation 2/3, CCI (12-11)/(0.015*2/3) =
                        // 100.
                        cciValue = (typicalPrices[i] - sma) / (0.015 * meanDeviation);
                    }

                    result.Add((ohlcData[i].Time, cciValue));
                }
            }

            sw.Stop();
            Debug.WriteLine($"CCI incremental calculation completed in {sw.ElapsedMilliseconds}ms for {newCandleCount} new candles");
        }
        else
        {
            // FULL CALCULATION: Calculate all values from scratch
            Debug.WriteLine($"CCI: Performing full calculation for {typicalPrices.Count} candles");

            // The full calculation returns exactly one entry per typical price, so index i lines
            // up with ohlcData[i].
            List<double?> cciValues = CalculateCCIFull(typicalPrices, length);

            // Build result with timestamps
            result = new List<(DateTime time, double? value)>();
            for (int i = 0; i < ohlcData.Count; i++)
            {
                result.Add((ohlcData[i].Time, cciValues[i]));
            }

            sw.Stop();
            Debug.WriteLine($"CCI full calculation completed in {sw.ElapsedMilliseconds}ms for {ohlcData.Count} candles");
        }

        // Store results in instance for backward compatibility
        instance.Series["CCI"] = result;

        // Create new state for future incremental updates
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                // The same list instance is cached, stored in the instance and returned.
                ["CCI"] = result
            },
            StateData = new Dictionary<string, object>
            {
                ["Length"] = length,
                ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
            }
        };

        return result;
    }

    /// <summary>
    /// Checks if incremental calculation is possible with the given data
    /// </summary>
    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        // A state without a cached CCI series cannot be extended.
        if (previousState == null || !previousState.CachedResults.ContainsKey("CCI"))
        {
            return false;
        }

        // Check if new data is a simple append
        int currentCount = ohlcData.Count;
        // The stored length is not compared here; CalculateIncremental compares it with the
        // instance's length.
        int previousCount = previousState.CandleCount;

        // Can calculate incrementally if new candles have been appended
        return currentCount > previousCount && previousCount > 0
            && ohlcData[previousCount - 1].Time == previousState.LastCandleTime
            && IndicatorStateValue.SameLastCandle(ohlcData, previousState)
            && ohlcData[0].Time == previousState.CachedResults["CCI"][0].Item1;
    }

    /// <summary>
    /// Calculates CCI values for entire dataset (full calculation)
    /// </summary>
    /// <param name="typicalPrices">Typical price values</param>
    /// <param name="period">CCI period</param>
    /// <returns>List of CCI values (null for initial period)</returns>
    private List<double?> CalculateCCIFull(List<double> typicalPrices, int period)
    {
        // Every branch returns one value per input price, with null where the window is
        // incomplete.
        List<double?> result = new List<double?>();

        // Handle edge cases
        if (typicalPrices.Count < period)
        {
            // Not enough data for calculation
            for (int i = 0; i < typicalPrices.Count; i++)
            {
                result.Add(null);
            }
            return result;
        }

        // Calculate CCI manually
        for (int i = 0; i < typicalPrices.Count; i++)
        {
            // Index period-1 is the first candle with a full window. With period 20, the first
            // value is at index 19.
            if (i < period - 1)
            {
                result.Add(null); // Not enough data yet
            }
            else
            {
                // Calculate Simple Moving Average of typical price
                double sum = 0;
                for (int j = 0; j < period; j++)
                {
                    sum += typicalPrices[i - j];
                }
                double sma = sum / period;

                // Calculate Mean Deviation
                double deviationSum = 0;
                for (int j = 0; j < period; j++)
                {
                    deviationSum += Math.Abs(typicalPrices[i - j] - sma);
                }
                double meanDeviation = deviationSum / period;

                // Calculate CCI
                // CCI = (Typical Price - SMA) / (0.015 * Mean Deviation)
                double? cciValue;
                // Exact zero only occurs when every price in the window is equal.
                if (meanDeviation == 0)
                {
                    // Avoid division by zero
                    cciValue = 0;
                }
                else
                {
                    cciValue = (typicalPrices[i] - sma) / (0.015 * meanDeviation);
                }

                result.Add(cciValue);
            }
        }

        return result;
    }
}
