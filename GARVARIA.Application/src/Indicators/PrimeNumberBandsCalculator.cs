/*
 * Produces two bands per candle from prime numbers. The upper band is the smallest prime at or
 * above the rounded-up high. The lower band is the largest prime at or below the rounded-down low,
 * never under 2. CalculateIncremental does the whole pass, writes both lists to the instance and
 * to its returned state as "Upper" and "Lower", and returns the upper list; Calculate wraps it
 * with no prior state.
 */
using System.Diagnostics;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public class PrimeNumberBandsCalculator : IIndicatorCalculatorEnhanced
{
    public string IndicatorType => "PrimeNumberBands";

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
        var upperResults = new List<(DateTime, double?)>();
        var lowerResults = new List<(DateTime, double?)>();

        foreach (var candle in ohlcData)
        {
            // Example: a High of 10.2 rounds up to 11, which is already prime, so Upper is 11. A
            // Low of 9.8 rounds down to 9, and the downward search passes 9 and 8 and stops at 7.
            var highCeiling = (int)Math.Ceiling(candle.High);
            // Lows that round down to 2 or less, including negatives, start the lower search at 2,
            // the smallest prime, so the loop ends immediately.
            var lowFloor = (int)Math.Floor(candle.Low);

            // Find next prime above high
            var upperPrime = highCeiling;
            while (!IsPrime(upperPrime)) upperPrime++;

            // Find next prime below low (minimum 2)
            var lowerPrime = lowFloor > 2 ? lowFloor : 2;
            while (lowerPrime > 2 && !IsPrime(lowerPrime)) lowerPrime--;

            upperResults.Add((candle.Time, upperPrime));
            lowerResults.Add((candle.Time, lowerPrime));
        }

        instance.Series["Upper"] = upperResults;
        instance.Series["Lower"] = lowerResults;
        stopwatch.Stop();

        newState = new IndicatorCalculationState
        {
            CandleCount = ohlcData.Count,
            LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
            CachedResults = new Dictionary<string, List<(DateTime Time, double? Value)>>
            {
                { "Upper", upperResults },
                { "Lower", lowerResults }
            },
            StateData = new Dictionary<string, object>()
        };

        // Only the upper band is returned; the lower band is reachable through the instance's
        // Series or the state cache.
        return upperResults;
    }

    public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState) => false;

    /// <summary>
    /// Uses trial division. It rejects values under 2 and even numbers other than 2, then tests odd
    /// divisors up to the square root; for example, 25 fails at 5, while 29 passes after 3 and 5.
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
}
