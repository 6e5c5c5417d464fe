/*
 * Measures how far each candle's chosen price lies from the nearest prime. The result is positive
 * when that prime is above the price and negative when it is below. CalculateIncremental rounds
 * the source value to an integer, searches upward and downward for primes, keeps the closer one,
 * stores the series on the instance as "PNO" and returns it; Calculate calls it with no prior
 * state. Prices that round below 2 give 0.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class PrimeNumberOscillatorCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PrimeNumberOscillator";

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
        var sourceType = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";
        var sourceData = ExtractSourceData(ohlcData, sourceType);
        var results = new List<(DateTime, double?)>();

        for (int i = 0; i < ohlcData.Count; i++)
        {
            var value = sourceData[i];
            // Math.Round rounds halves to the even neighbour by default, so 2.5 becomes 2 and 3.5
            // becomes 4.
            var intVal = (int)Math.Round(value);

            // Below 2 there is no prime underneath to compare against, so such values, including
            // negatives, are recorded as 0 rather than skipped, keeping one entry per candle.
            if (intVal < 2)
            {
                results.Add((ohlcData[i].Time, 0.0));
                continue;
            }

            // Find nearest prime above
            var upperPrime = intVal;
            while (!IsPrime(upperPrime)) upperPrime++;

            // Find nearest prime below
            var lowerPrime = intVal;
            while (lowerPrime > 2 && !IsPrime(lowerPrime)) lowerPrime--;

            // Oscillator: distance to nearest prime
            var distUpper = upperPrime - value;
            // Both distances are measured from the unrounded value. Example: 8.2 rounds to 8,
            // giving primes 11 and 7 and distances 2.8 and 1.2, so the result is 7 - 8.2 = -1.2.
            // Likewise, 9.4 gives 11 and 7, distances 1.6 and 2.4, and a result of 1.6.
            var distLower = value - lowerPrime;
            // Ties go to the upper prime. When the rounded value is itself prime, both searches
            // stop there, so 7.3 gives 7 - 7.3 = -0.3.
            var oscillator = distUpper <= distLower ? (upperPrime - value) : (lowerPrime - value);

            results.Add((ohlcData[i].Time, oscillator));
        }

        instance.Series["PNO"] = results;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                { "PNO", results }
            },
            StateData = new Dictionary<string, object>()
        };

        return results;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

    /// <summary>
    /// This is the same trial-division test as in the bands calculator.
    /// </summary>
    private static bool IsPrime(int n)
    {
        if (n < 2) return false;
        if (n == 2) return true;
        if (n % 2 == 0) return false;

        for (int i = 3; i * i <= n; i += 2)
        {
            if (n % i == 0) return false;
        }
        return true;
    }

    /// <summary>
    /// This is the same source mapping as in the other calculators, with unrecognised names using
    /// Close.
    /// </summary>
    private static List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
    {
        return source.ToLower() switch
        {
            "open" => ohlcData.Select(c => c.Open).ToList(),
            "high" => ohlcData.Select(c => c.High).ToList(),
            "low" => ohlcData.Select(c => c.Low).ToList(),
            "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
            "weighted" => ohlcData.Select(c => (c.High + c.Low + 2 * c.Close) / 4).ToList(),
            "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
            _ => ohlcData.Select(c => c.Close).ToList(),
        };
    }
}
