/*
 * Computes three bands from highs and lows. Each candle's high and low are averaged over a window
 * of half the period, and those averages are averaged again over the same window, which gives a
 * triangular weighting. The middle band is the mean of the top and bottom bands. The window comes
 * from the Periods input, default 10. CalculateIncremental stores Top, Middle and Bottom on the
 * instance, Calculate returns Top, and every call rebuilds all three from scratch.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class HighLowBandsCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "HighLowBands";

    public List<(DateTime Time, double? Value)> Calculate(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Legacy method - delegate to incremental
        CalculateIncremental(ohlcData, instance, null, out _);
        // Return top band as representative value
        return instance.Series.GetValueOrDefault("Top", new List<(DateTime, double?)>());
    }
    
    /// <summary>
    /// Always recalculates in full; an empty candle list leaves LastCandleTime at its default.
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<GARVARIA.Domain.Models.OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Get parameters
        int period = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Periods", 10));
        
        // Initialize result lists
        var topBand = new List<(DateTime Time, double? Value)>();
        var middleBand = new List<(DateTime Time, double? Value)>();
        var bottomBand = new List<(DateTime Time, double? Value)>();
        
        // Rounds up for odd periods: 10 and 9 both give 5, and 2 gives 1. The two passes together
        // span halfPeriod*2-1 candles, which is never more than period.
        int halfPeriod = (period + 1) / 2;
        
        // Pre-calculate SMAs for highs and lows (acts as triangular weighting)
        // Nullable to handle cases where history is insufficient
        var highSMAs = new double?[ohlcData.Count];
        var lowSMAs = new double?[ohlcData.Count];
        
        // Indexes before halfPeriod-1 keep their null entries because a full window does not exist
        // there yet.
        for (int i = halfPeriod - 1; i < ohlcData.Count; i++)
        {
            double sumH = 0;
            double sumL = 0;
            for (int j = i - halfPeriod + 1; j <= i; j++)
            {
                sumH += ohlcData[j].High;
                sumL += ohlcData[j].Low;
            }
            highSMAs[i] = sumH / halfPeriod;
            lowSMAs[i] = sumL / halfPeriod;
        }

        // A bar gets values only from index period-1 on. The i < period-1 test must come first,
        // because it short-circuits before i-halfPeriod+1 could be negative and throw.
        for (int i = 0; i < ohlcData.Count; i++)
        {
            // Need period candles total
            if (i < period - 1 || highSMAs[i - halfPeriod + 1] == null)
            {
                topBand.Add((ohlcData[i].Time, null));
                middleBand.Add((ohlcData[i].Time, null));
                bottomBand.Add((ohlcData[i].Time, null));
                continue;
            }

            // Calculate SMAs of SMAs (smoothing them again)
            double sumSmaH = 0;
            double sumSmaL = 0;
            bool allSmasReady = true;
            
            for (int j = i - halfPeriod + 1; j <= i; j++)
            {
                if(highSMAs[j] == null)
                {
                    allSmasReady = false;
                    break;
                }
                sumSmaH += highSMAs[j]!.Value;
                sumSmaL += lowSMAs[j]!.Value;
            }

            // Any null SMA in the second window makes the whole bar null in all three bands.
            if (!allSmasReady)
            {
                topBand.Add((ohlcData[i].Time, null));
                middleBand.Add((ohlcData[i].Time, null));
                bottomBand.Add((ohlcData[i].Time, null));
                continue;
            }
                
            // Example, period 3 (halfPeriod 2) with highs 10, 12 and 14: the high SMAs are 11 at
            // index 1 and 13 at index 2, so the top band at index 2 is (11+13)/2 = 12.
            double avgSmaH = sumSmaH / halfPeriod;
            double avgSmaL = sumSmaL / halfPeriod;
            
            double top = avgSmaH;
            // The middle band is the midpoint of the top and bottom values, not a separate average
            // of closes.
            double mid = (avgSmaH + avgSmaL) / 2.0;
            double bot = avgSmaL;
            
            topBand.Add((ohlcData[i].Time, top));
            middleBand.Add((ohlcData[i].Time, mid));
            bottomBand.Add((ohlcData[i].Time, bot));
        }
        
        // Store series
        instance.Series["Top"] = topBand;
        instance.Series["Middle"] = middleBand;
        instance.Series["Bottom"] = bottomBand;
        
        stopwatch.Stop();
        
        // The cached lists are the instance's own series objects. StateData stays empty because
        // nothing is carried over to the next call.
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["Top"] = topBand,
                ["Middle"] = middleBand,
                ["Bottom"] = bottomBand
            },
            StateData = new Dictionary<string, object>()
        };
        
        return topBand;
    }
    
    public bool CanCalculateIncrementally(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // HLB requires full recalc with new candles due to SMA smoothing
        return false; 
    }
}
