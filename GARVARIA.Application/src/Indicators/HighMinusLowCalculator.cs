using System.Diagnostics;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Range of each bar; it has no parameters and no warm-up, so every entry is non-null.
/// </summary>
public class HighMinusLowCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "HighMinusLow";

    /// <summary>
    /// Unlike the other calculators, it indexes Series directly, relying on CalculateIncremental
    /// having just stored "HML".
    /// </summary>
    public List<(DateTime Time, double? Value)> Calculate(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorInstance instance)
    {
        // Legacy method - delegate to incremental
        CalculateIncremental(ohlcData, instance, null, out _);
        return instance.Series["HML"];
    }
    
    /// <summary>
    /// Rebuilds the whole series each call; an empty list leaves LastCandleTime at its default.
    /// </summary>
    public List<(DateTime Time, double? Value)> CalculateIncremental(
        List<GARVARIA.Domain.Models.OHLCData> ohlcData,
        IndicatorInstance instance,
        IndicatorCalculationState? previousState,
        out IndicatorCalculationState newState)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // Calculate High - Low for each candle
        var hmlData = ohlcData.Select(c => 
            (c.Time, (double?)(c.High - c.Low))
        ).ToList();
        
        // Store series
        instance.Series["HML"] = hmlData;
        
        stopwatch.Stop();
        
        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                ["HML"] = hmlData
            },
            StateData = new Dictionary<string, object>()
        };
        
        return hmlData;
    }
    
    /// <summary>
    /// Always false, so every update recalculates the full series.
    /// </summary>
    public bool CanCalculateIncrementally(List<GARVARIA.Domain.Models.OHLCData> ohlcData, IndicatorCalculationState? previousState)
    {
        // HML is very simple - no need for complex incremental logic
        // Just return false to always recalculate
        return false;
    }
}
