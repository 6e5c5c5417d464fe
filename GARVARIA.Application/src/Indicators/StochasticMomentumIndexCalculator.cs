/*
 * Computes the Stochastic Momentum Index and its signal line in one full pass over the candles. It
 * first finds a raw K value for each window, then takes an EMA of K to give SMI, then an EMA of
 * SMI to give the signal. Both series are written to the instance under the keys SMI and Signal,
 * and the same list objects are placed in the returned state's CachedResults; only the SMI list is
 * returned. CanCalculateIncrementally returns false and previousState is not read, so every call
 * recomputes from the first candle.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class StochasticMomentumIndexCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "StochasticMomentumIndex";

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

        // These keys and their defaults of 13, 25 and 2 match the inputs declared in
        // StochasticMomentumIndexDefinition.
        int kPeriods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("KPeriods", 13));
        int kSmooth = Convert.ToInt32(instance.InputValues.GetValueOrDefault("KSmooth", 25));
        int dPeriods = Convert.ToInt32(instance.InputValues.GetValueOrDefault("DPeriods", 2));

        var result = new List<(DateTime Time, double? Value)>();
        var catValues = new List<(DateTime Time, double? Value)>();

        int totalCount = ohlcData.Count;
        
        // Step 1: Calculate K value (distance of close from the midpoint of the range)
        // K = 100 * (Close - Midpoint) / (0.5 * (Highest(High, KPeriods) - Lowest(Low, KPeriods)))
        var kValues = new double?[totalCount];
        // The first kPeriods-1 candles have no full window, so they stay null in both output
        // series. Example with kPeriods 3: highs 10, 12, 11 and lows 8, 9, 7 give a range of 5 and
        // a midpoint of 9.5, so a close of 11 yields 100*1.5/2.5 = 60. A close lies between its
        // window's lowest low and highest high, so K stays between -100 and 100, and a flat window
        // gives 0.
        for (int i = kPeriods - 1; i < totalCount; i++)
        {
            double highestHigh = double.MinValue;
            double lowestLow = double.MaxValue;
            for (int j = i - kPeriods + 1; j <= i; j++)
            {
                if (ohlcData[j].High > highestHigh) highestHigh = ohlcData[j].High;
                if (ohlcData[j].Low < lowestLow) lowestLow = ohlcData[j].Low;
            }
            double range = highestHigh - lowestLow;
            double midPoint = (highestHigh + lowestLow) / 2.0;
            kValues[i] = range == 0 ? 0 : 100.0 * (ohlcData[i].Close - midPoint) / (0.5 * range);
        }

        // Step 2: Smooth K using EMA with kSmooth period
        // SMI = EMA(K, kSmooth)
        var smiValues = new double?[totalCount];
        // The EMA is seeded with the first non-null K rather than an average. With the default of
        // 25, each new K gets a weight of 2/26, about 0.077.
        double kAlpha = 2.0 / (kSmooth + 1);
        double? kEma = null;
        
        for (int i = 0; i < totalCount; i++)
        {
            if (kValues[i] != null)
            {
                kEma = kEma == null ? kValues[i] : kValues[i]!.Value * kAlpha + kEma.Value * (1 - kAlpha);
                smiValues[i] = kEma;
            }
        }

        // Step 3: Signal line = EMA(SMI, dPeriods)
        var signalValues = new double?[totalCount];
        double alpha = 2.0 / (dPeriods + 1);
        double? emaValue = null;

        for (int i = 0; i < totalCount; i++)
        {
            if (smiValues[i] != null)
            {
                if (emaValue == null)
                    emaValue = smiValues[i];
                else
                    emaValue = smiValues[i]!.Value * alpha + emaValue.Value * (1 - alpha);
                signalValues[i] = emaValue;
            }
        }

        // Both lists get one entry per candle, with null wherever there is no value, so they stay
        // aligned with ohlcData by index.
        for (int i = 0; i < totalCount; i++)
        {
            result.Add(new(ohlcData[i].Time, smiValues[i]));
            catValues.Add(new(ohlcData[i].Time, signalValues[i]));
        }

        instance.Series["SMI"] = result;
        instance.Series["Signal"] = catValues;

        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = totalCount,
            LastCandleTime = totalCount > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime, double?)>>
            {
                ["SMI"] = result,
                ["Signal"] = catValues
            },
            StateData = new Dictionary<string, object>()
        };

        return result;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
    {
        return false;
    }
}
