/*
 * Computes the MACD histogram for a chosen price source. A fast and a slow EMA, each seeded with a
 * simple average at the end of its period, are subtracted to give the MACD line. A simple average
 * of MACD over the signal period gives the signal line, and MACD minus signal is the output.
 * CalculateIncremental reads the periods and price source from the instance and tests a previous
 * state with CanCalculateIncrementally and SettingsMatch. Either way it recomputes the whole
 * series with CalculateOsMAFull, then saves the series, final EMAs and settings as the next state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Moving Average of Oscillator (OsMA / MACD Histogram) calculator
/// Calculates MACD Line, Signal Line, and MACD Histogram
/// </summary>
public class OsMACalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "OsMA";

    public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
    {
        // No prior state is passed, so a full calculation runs and the returned state is dropped.
        var result = CalculateIncremental(ohlcData, instance, null, out _);
        instance.Series["OsMA"] = result;
        return result;
    }

    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var sw = Stopwatch.StartNew();
        
        // Get indicator inputs
        int fastPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("FastEMAPeriod", 12));
        // Missing inputs fall back to 12, 26 and 9, the same defaults OsMADefinition declares.
        // Convert.ToInt32 accepts any convertible value stored under these keys.
        int slowPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SlowEMAPeriod", 26));
        int signalPeriod = Convert.ToInt32(instance.InputValues.GetValueOrDefault("SignalSMAPeriod", 9));
        // A null AppliedPrice value becomes "Close".
        string appliedPrice = instance.InputValues.GetValueOrDefault("AppliedPrice", "Close")?.ToString() ?? "Close";
        
        List<(DateTime Time, double? Value)> result;
        double prevFastEma = 0;
        double prevSlowEma = 0;
        
        // Extract price data
        var priceData = ExtractPriceData(ohlcData, appliedPrice);
        
        // Incremental calculation
        if (CanCalculateIncrementally(ohlcData, previousState) &&
            SettingsMatch(previousState!, fastPeriod, slowPeriod, signalPeriod, appliedPrice))
        {
            // Use cached results
            result = new List<(DateTime, double?)>(previousState!.CachedResults["OsMA"]);
            prevFastEma = IndicatorStateValue.ToDouble(previousState.StateData["PrevFastEMA"]);
            prevSlowEma = IndicatorStateValue.ToDouble(previousState.StateData["PrevSlowEMA"]);
            
            // Calculate new candles only
            int startIndex = previousState.CandleCount;
            
            // The saved EMAs are those of the last candle, and the signal average needs MACD values
            // the state does not keep, so replaying part of the series cannot continue it: the new
            // candles are reached by calculating the whole series again.
            result = CalculateOsMAFull(priceData, fastPeriod, slowPeriod, signalPeriod,
                                      out prevFastEma, out prevSlowEma, ohlcData);
            
            sw.Stop();
        }
        else
        {
            // Full calculation
            result = CalculateOsMAFull(priceData, fastPeriod, slowPeriod, signalPeriod, 
                                      out prevFastEma, out prevSlowEma, ohlcData);
            
            sw.Stop();
        }

        // Store state for next time
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                { "OsMA", result }
            },
            StateData = new Dictionary<string, object>
            {
                { "PrevFastEMA", prevFastEma },
                { "PrevSlowEMA", prevSlowEma },
                { "FastEMAPeriod", fastPeriod },
                { "SlowEMAPeriod", slowPeriod },
                { "SignalSMAPeriod", signalPeriod },
                { "AppliedPrice", appliedPrice }
            }
        };
        
        // The series is stored under the same "OsMA" key that the definition lists as its output.
        instance.Series["OsMA"] = result;
        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // Without the cached series or both saved EMAs the state cannot be used.
        if (previousState == null || !previousState.CachedResults.ContainsKey("OsMA"))
            return false;
        
        // Check required state keys
        if (!previousState.StateData.ContainsKey("PrevFastEMA") || 
            !previousState.StateData.ContainsKey("PrevSlowEMA"))
            return false;
        
        int previousCount = previousState.CandleCount;
        int currentCount = ohlcData.Count;
        
        if (currentCount < previousCount)
            return false;
        
        // A state built from no candles is never reused. The old last candle's time must also
        // still sit at the same index, and the shrink check above keeps that index in range.
        if (previousCount == 0 || ohlcData[previousCount - 1].Time != previousState.LastCandleTime)
            return false;
        
        // A gap of more than 100 new candles is recalculated in full.
        if (currentCount > previousCount + 100)
            return false;
        
        return true;
    }

    private static bool SettingsMatch(IndicatorCalculationState state, int fastPeriod, int slowPeriod, int signalPeriod, string appliedPrice)
    {
        // Values are compared as text, so a period stored as any integer type still matches the
        // int input, since 12 of any integer type gives "12". A missing key yields null and fails
        // the match.
        return state.StateData.GetValueOrDefault("FastEMAPeriod")?.ToString() == fastPeriod.ToString()
            && state.StateData.GetValueOrDefault("SlowEMAPeriod")?.ToString() == slowPeriod.ToString()
            && state.StateData.GetValueOrDefault("SignalSMAPeriod")?.ToString() == signalPeriod.ToString()
            && state.StateData.GetValueOrDefault("AppliedPrice")?.ToString() == appliedPrice;
    }

    private List<(DateTime, double?)> CalculateOsMAFull(
        List<double> priceData,
        int fastPeriod,
        int slowPeriod,
        int signalPeriod,
        out double prevFastEma,
        out double prevSlowEma,
        List<OHLCData> ohlcData)
    {
        var result = new List<(DateTime, double?)>();
        // Both EMAs stay 0 when there are fewer candles than the period, because the seeding step
        // is never reached.
        prevFastEma = 0;
        prevSlowEma = 0;
        
        // Calculate EMAs (standard incremental calculation)
        double[] fastEMA = new double[priceData.Count];
        double[] slowEMA = new double[priceData.Count];
        double[] macd = new double[priceData.Count];
        
        // These are the smoothing factors. With the default periods, fastK = 2/13 ≈ 0.154 and
        // slowK = 2/27 ≈ 0.074.
        double fastK = 2.0 / (fastPeriod + 1);
        double slowK = 2.0 / (slowPeriod + 1);
        
        // Calculate EMAs
        for (int i = 0; i < priceData.Count; i++)
        {
            // Slots before the period end hold 0 rather than an average. MACD there is partly
            // built from these zeros, but the signal window below never reaches back before
            // slowPeriod - 1.
            if (i < fastPeriod - 1)
            {
                fastEMA[i] = 0; // Not enough data
            }
            else if (i == fastPeriod - 1)
            {
                // First EMA value: use SMA
                double sum = 0;
                // This sums the fastPeriod prices ending at i, for example indexes 0 to 11 for
                // period 12.
                for (int j = 0; j < fastPeriod; j++)
                    sum += priceData[i - j];
                fastEMA[i] = sum / fastPeriod;
                prevFastEma = fastEMA[i];
            }
            else
            {
                // Subsequent values: incremental formula
                fastEMA[i] = (priceData[i] - prevFastEma) * fastK + prevFastEma;
                prevFastEma = fastEMA[i];
            }
            
            if (i < slowPeriod - 1)
            {
                slowEMA[i] = 0;
            }
            else if (i == slowPeriod - 1)
            {
                double sum = 0;
                for (int j = 0; j < slowPeriod; j++)
                    sum += priceData[i - j];
                slowEMA[i] = sum / slowPeriod;
                prevSlowEma = slowEMA[i];
            }
            else
            {
                // Example: with slowK = 2/27, a previous EMA of 100 and a price of 127, the EMA
                // becomes 100 + 27 × 2/27 = 102.
                slowEMA[i] = (priceData[i] - prevSlowEma) * slowK + prevSlowEma;
                prevSlowEma = slowEMA[i];
            }
            
            // MACD Line = Fast EMA - Slow EMA
            macd[i] = fastEMA[i] - slowEMA[i];
        }
        
        // Calculate Signal Line (SMA of MACD)
        double[] signal = new double[priceData.Count];
        for (int i = 0; i < priceData.Count; i++)
        {
            // The slow EMA first exists at slowPeriod - 1, so the first full signal window ends
            // signalPeriod - 1 candles later. With the defaults that is index 33, which averages
            // macd[25] to macd[33].
            if (i < slowPeriod + signalPeriod - 2)
            {
                signal[i] = 0; // Not enough data
            }
            else
            {
                double sum = 0;
                for (int j = 0; j < signalPeriod; j++)
                    sum += macd[i - j];
                signal[i] = sum / signalPeriod;
            }
        }
        
        // Calculate OsMA = MACD - Signal
        for (int i = 0; i < priceData.Count; i++)
        {
            // The same threshold makes the early candles null, keeping one entry per candle so
            // result indexes line up with ohlcData.
            if (i < slowPeriod + signalPeriod - 2)
            {
                result.Add((ohlcData[i].Time, null));
            }
            else
            {
                // The histogram value is positive when MACD is above its signal average and
                // negative when below.
                double osma = macd[i] - signal[i];
                result.Add((ohlcData[i].Time, osma));
            }
        }
        
        return result;
    }

    private void CalculateOsMAIncremental(
        List<double> priceData,
        int startIndex,
        int fastPeriod,
        int slowPeriod,
        int signalPeriod,
        ref double prevFastEma,
        ref double prevSlowEma,
        List<(DateTime Time, double? Value)> result,
        List<OHLCData> ohlcData)
    {
        // Remove entries from removeCount onward and recalculate them
        int removeCount = Math.Max(0, startIndex - signalPeriod - slowPeriod);
        if (result.Count > removeCount)
        {
            result.RemoveRange(removeCount, result.Count - removeCount);
        }
        
        List<double> macdValues = new List<double>();
        
        double fastK = 2.0 / (fastPeriod + 1);
        double slowK = 2.0 / (slowPeriod + 1);
        
        // Recalculate EMAs and MACD from the first candle
        prevFastEma = 0;
        prevSlowEma = 0;
        for (int i = 0; i < priceData.Count; i++)
        {
            // Each EMA is seeded with an SMA at its period end and advanced from there, as in the
            // full calculation.
            if (i == fastPeriod - 1)
            {
                double sum = 0;
                for (int j = 0; j < fastPeriod; j++)
                    sum += priceData[i - j];
                prevFastEma = sum / fastPeriod;
            }
            else if (i > fastPeriod - 1)
            {
                double emaFast = (priceData[i] - prevFastEma) * fastK + prevFastEma;
                prevFastEma = emaFast;
            }
            
            if (i == slowPeriod - 1)
            {
                double sum = 0;
                for (int j = 0; j < slowPeriod; j++)
                    sum += priceData[i - j];
                prevSlowEma = sum / slowPeriod;
            }
            else if (i > slowPeriod - 1)
            {
                double emaSlow = (priceData[i] - prevSlowEma) * slowK + prevSlowEma;
                prevSlowEma = emaSlow;
            }
            
            // macdValues index matches the candle index.
            macdValues.Add(prevFastEma - prevSlowEma);
        }
        
        // Add new results
        for (int i = removeCount; i < priceData.Count; i++)
        {
            if (i < slowPeriod + signalPeriod - 2)
            {
                if (result.Count <= i)
                    result.Add((ohlcData[i].Time, null));
            }
            else
            {
                double sum = 0;
                for (int j = 0; j < signalPeriod; j++)
                {
                    int idx = i - j;
                    // Every window lies within macdValues, so the sum covers the full signalPeriod.
                    if (idx >= 0 && idx < macdValues.Count)
                        sum += macdValues[idx];
                }
                double signal = sum / signalPeriod;
                double osma = macdValues[i] - signal;
                
                if (result.Count <= i)
                    result.Add((ohlcData[i].Time, osma));
            }
        }
    }

    /// <summary>
    /// Unknown names fall back to Close. For a candle with High 10, Low 6 and Close 9, Median is 8,
    /// Typical is 25/3 ≈ 8.33 and Weighted is (10 + 6 + 18) / 4 = 8.5.
    /// </summary>
    private List<double> ExtractPriceData(List<OHLCData> ohlcData, string appliedPrice)
    {
        // Extract price data based on applied price
        return appliedPrice switch
        {
            "Close" => ohlcData.Select(x => x.Close).ToList(),
            "Open" => ohlcData.Select(x => x.Open).ToList(),
            "High" => ohlcData.Select(x => x.High).ToList(),
            "Low" => ohlcData.Select(x => x.Low).ToList(),
            "Median" => ohlcData.Select(x => (x.High + x.Low) / 2).ToList(),
            "Typical" => ohlcData.Select(x => (x.High + x.Low + x.Close) / 3).ToList(),
            "Weighted" => ohlcData.Select(x => (x.High + x.Low + 2 * x.Close) / 4).ToList(),
            _ => ohlcData.Select(x => x.Close).ToList()
        };
    }
}
