/*
 * Computes the Gator Oscillator from candle midpoints. Three smoothed moving averages of
 * (High+Low)/2, with periods 13, 8 and 5, are combined per bar into an upper value and a lower
 * value. The upper value is the gap between the 13 and 8 lines, and the lower value is the negated
 * gap between the 8 and 5 lines. CalculateIncremental does the work and stores both series on the
 * instance under Upper and Lower; Calculate runs it and returns Upper. Every call recomputes from
 * the first candle.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class GatorOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "GatorOscillator";

    public List<(DateTime Time, double? Value)> Calculate(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Legacy method - delegate to incremental
        CalculateIncremental(ohlcData, instance, null, out _);
        return instance.Series.GetValueOrDefault("Upper", new List<(DateTime, double?)>());
    }
    
    /// <summary>
    /// Rebuilds both series from scratch each time; previousState is ignored, and an empty candle
    /// list leaves the new state's LastCandleTime at its default.
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<GARVARIA.Domain.Models.OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        var hl2 = new List<double>();
        
        // Median Price = (High + Low) / 2
        foreach(var candle in ohlcData) hl2.Add((candle.High + candle.Low) / 2);
        
        var jaw = CalculateSMMA(hl2, 13);
        var teeth = CalculateSMMA(hl2, 8);
        var lips = CalculateSMMA(hl2, 5);
        
        var upper = new List<(DateTime Time, double? Value)>();
        var lower = new List<(DateTime Time, double? Value)>();
        
        for (int i = 0; i < ohlcData.Count; i++)
        {
            double? upVal = null;
            double? downVal = null;
            
            // All three averages share the candle indexing, and the 13-period one is the last to
            // fill, so both histograms stay null for the first 12 bars. Example: jaw 10, teeth 9.5
            // and lips 9.8 give an upper value of 0.5 and a lower value of -0.3.
            if (jaw[i].HasValue && teeth[i].HasValue && lips[i].HasValue)
            {
                // Positive: |Jaw - Teeth|
                upVal = Math.Abs(jaw[i]!.Value - teeth[i]!.Value);
                
                // Negative: -|Teeth - Lips|
                downVal = -Math.Abs(teeth[i]!.Value - lips[i]!.Value);
            }
            
            upper.Add((ohlcData[i].Time, upVal));
            lower.Add((ohlcData[i].Time, downVal));
        }
        
        // Store series
        instance.Series["Upper"] = upper;
        instance.Series["Lower"] = lower;
        
        stopwatch.Stop();
        
        // The cached lists are the same objects just stored in instance.Series, not copies, so a
        // later change made through one reference is seen through the other.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["Upper"] = upper,
                ["Lower"] = lower
            },
            StateData = new Dictionary<string, object>()
        };
        
        return upper;
    }
    
    public bool CanCalculateIncrementally(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorCalculationState? previousState)
        => false;

    private List<double?> CalculateSMMA(List<double> data, int period)
    {
        var result = new List<double?>();
        // With fewer values than the period, every slot is null, but the result still matches the
        // input length so the caller can index it by candle.
        if (data.Count < period)
        {
            for(int i=0; i<data.Count; i++) result.Add(null);
            return result;
        }

        double sum = 0;
        for (int i = 0; i < period; i++)
        {
            result.Add(null);
            sum += data[i];
        }
        
        // Seeds with the plain mean of the first period values at index period-1; each later value
        // keeps (period-1)/period of the previous one. Example, period 5 over 1..6: seed 15/5 = 3
        // at index 4, then (3*4+6)/5 = 3.6 at index 5.
        double smma = sum / period;
        result[period - 1] = smma;

        for (int i = period; i < data.Count; i++)
        {
            smma = (smma * (period - 1) + data[i]) / period;
            result.Add(smma);
        }
        
        return result;
    }
}
