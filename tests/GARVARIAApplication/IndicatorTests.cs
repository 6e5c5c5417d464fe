/*
 * Checks the calculators registered by IndicatorBootstrapper, first against hand-worked figures
 * and then against each other. A series computed from a chosen price source must equal one
 * computed on candles whose close is that price. A run continued from saved state must equal a
 * full run, and state kept under other inputs or other candles must not be continued. Each test
 * builds its own IndicatorService through Registered, creates instances by type name with optional
 * inputs and reads the named output series. Candles gives simple one-minute bars from given
 * closes; Wave gives a longer, irregular series for the comparison tests.
 */
using System.Text.Json;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using Xunit;

namespace Tests.GARVARIAApplication;

public class IndicatorTests
{
    private static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Bars are one minute apart, with High and Low one above and below the close, Open equal to
    /// the close, and volume 100 plus the index, so closes 1, 2, 3 get volumes 100, 101, 102.
    /// </summary>
    private static List<OHLCData> Candles(params double[] closes) => closes.Select((c, i) => new OHLCData
    {
        Time = Start.AddMinutes(i), Open = c, High = c + 1, Low = c - 1, Close = c, Volume = 100 + i
    }).ToList();

    /// <summary>
    /// A rising wave with uneven ranges and volumes; the phase shifts it to another series.
    /// </summary>
    private static List<OHLCData> Wave(int count = 80, double phase = 0) => Enumerable.Range(0, count).Select(i =>
    {
        // Times depend only on the index, so two waves with different phases share timestamps and
        // differ only in prices; volume stays between 1000 and 1499.
        var close = 100 + i * 0.1 + 5 * Math.Sin(i / 4.0 + phase);
        var open = close - Math.Cos(i / 3.0 + phase);
        return new OHLCData
        {
            Time = Start.AddMinutes(i),
            Open = open,
            Close = close,
            High = Math.Max(open, close) + 0.5 + (i % 5) * 0.2,
            Low = Math.Min(open, close) - 0.4 - (i % 3) * 0.3,
            Volume = 1000 + (i * 37) % 500
        };
    }).ToList();

    private static IndicatorService Registered()
    {
        // Each test gets a fresh service with every calculator registered, so no instance or cache
        // state carries over between tests.
        var service = new IndicatorService(null);
        IndicatorBootstrapper.RegisterAllIndicators(service);
        return service;
    }

    /// <summary>
    /// Compares value by value to nine decimal places; an expected null demands a null, and times
    /// are not compared.
    /// </summary>
    private static void AssertSeries(double?[] expected, List<(DateTime Time, double? Value)> actual)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (var i = 0; i < expected.Length; i++)
        {
            if (expected[i] is null) Assert.Null(actual[i].Value);
            else Assert.Equal(expected[i]!.Value, actual[i].Value!.Value, 9);
        }
    }

    /// <summary>
    /// Compares two computed series: equal length, nulls at the same positions and values within
    /// 1e-9; the name labels a failure.
    /// </summary>
    private static void AssertSame(List<(DateTime Time, double? Value)> expected, List<(DateTime Time, double? Value)> actual, string name) =>
        Assert.True(expected.Count == actual.Count && expected.Zip(actual).All(p =>
                p.First.Value is null ? p.Second.Value is null : p.Second.Value is { } v && Math.Abs(v - p.First.Value.Value) < 1e-9),
            name);

    [Fact]
    public void Bootstrapper_registers_every_calculator_with_its_definition()
    {
        var service = Registered();
        var types = service.GetAllDefinitions().Select(d => d.Type).ToList();

        // The count pins the registered set at 82 definitions, and each one must have a calculator
        // under the same type name.
        Assert.Equal(82, types.Count);
        Assert.All(types, t => Assert.NotNull(service.GetCalculator(t)));
        Assert.Contains("AccumulativeSwingIndex", types);
    }

    [Fact]
    public void Simple_moving_average_matches_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("MovingAverage", new Dictionary<string, object> { ["Length"] = 3 });

        // Length 3 on closes 1, 2, 3, 4, 6: the first two bars have too few closes, then (1+2+3)/3
        // = 2, (2+3+4)/3 = 3 and (3+4+6)/3 = 13/3.
        service.CalculateIndicator(instance, Candles(1, 2, 3, 4, 6));

        AssertSeries(new double?[] { null, null, 2, 3, 13.0 / 3 }, instance.Values);
    }

    [Fact]
    public void Rsi_matches_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("RSI", new Dictionary<string, object> { ["Length"] = 3 });

        // The changes are +1, +1, −1, +2, +1. The first RS is (2/3)/(1/3) = 2. Next the gain
        // (2·2/3 + 2)/3 = 10/9 over the loss 2/9 gives RS 5. Then 29/27 over 4/27 gives RS 7.25.
        service.CalculateIndicator(instance, Candles(1, 2, 3, 2, 4, 5));

        // Average gain/loss 2/3 and 1/3 over the first three changes, then Wilder smoothing.
        AssertSeries(new double?[] { null, null, null, 100 - 100 / 3.0, 100 - 100 / 6.0, 100 - 100 / 8.25 }, instance.Series["RSI"]);
    }

    [Fact]
    public void Macd_matches_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("MACD", new Dictionary<string, object>
        {
            ["FastLength"] = 2, ["SlowLength"] = 3, ["SignalLength"] = 2
        });

        // The fast EMA starts from the mean of the first two closes, 1.5, and moves by 2/3, giving
        // 4·2/3 + 1.5/3 = 19/6; the slow EMA starts from (1+2+4)/3 = 7/3, so MACD is 5/6 at the
        // third bar. The signal starts as the mean of the first two MACD values, 17/18, and the
        // histogram is 19/18 − 17/18 = 1/9.
        service.CalculateIndicator(instance, Candles(1, 2, 4, 7, 11));

        AssertSeries(new double?[] { null, null, 5 / 6.0, 19 / 18.0, 38 / 27.0 }, instance.Series["MACD"]);
        AssertSeries(new double?[] { null, null, null, 17 / 18.0, 203 / 162.0 }, instance.Series["Signal"]);
        AssertSeries(new double?[] { null, null, null, 1 / 9.0, 25 / 162.0 }, instance.Series["Histogram"]);
    }

    [Fact]
    public void Bollinger_bands_match_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("BollingerBands", new Dictionary<string, object> { ["Length"] = 3, ["StdDev"] = 2.0 });

        service.CalculateIndicator(instance, Candles(1, 2, 3, 4, 6));

        // The deviation is the population one, divided by the count: 1, 2, 3 about 2 gives
        // (1+0+1)/3 = 2/3, and 3, 4, 6 about 13/3 gives (16+1+25)/27 = 14/9.
        var sd1 = Math.Sqrt(2 / 3.0);
        var sd2 = Math.Sqrt(14 / 9.0);
        AssertSeries(new double?[] { null, null, 2, 3, 13 / 3.0 }, instance.Series["Middle"]);
        AssertSeries(new double?[] { null, null, 2 + 2 * sd1, 3 + 2 * sd1, 13 / 3.0 + 2 * sd2 }, instance.Series["Upper"]);
        AssertSeries(new double?[] { null, null, 2 - 2 * sd1, 3 - 2 * sd1, 13 / 3.0 - 2 * sd2 }, instance.Series["Lower"]);
    }

    [Fact]
    public void Adx_matches_hand_figures_after_flat_seed_candles()
    {
        var service = Registered();
        var instance = service.CreateInstance("ADX", new Dictionary<string, object> { ["Period"] = 2 });
        var candles = Candles(100, 100, 100, 100, 101, 102);
        // High and low are set to the close, so no bar has a range and only the steps between
        // closes drive the directional movement.
        candles.ForEach(c => (c.High, c.Low) = (c.Close, c.Close));

        service.CalculateIndicator(instance, candles);

        // The seed over candles 1 to 3 has no range, so the DIs and ADX start at 0; each rise of 1
        // is then all +DM, DX 100, and ADX moves halfway to it.
        AssertSeries(new double?[] { null, null, null, null, 50, 75 }, instance.Series["ADX"]);
        AssertSeries(new double?[] { null, 0, 0, 0, 100, 100 }, instance.Series["PDI"]);
        AssertSeries(new double?[] { null, 0, 0, 0, 0, 0 }, instance.Series["NDI"]);
    }

    [Fact]
    public void Welles_wilder_smoothing_matches_hand_figures()
    {
        var service = Registered();
        var instance = service.CreateInstance("WellesWilderSmoothing", new Dictionary<string, object> { ["Periods"] = 2 });

        // Periods 2 on closes 1, 2, 4: the first value is the mean (1+2)/2 = 1.5, then (1.5·1 +
        // 4)/2 = 2.75.
        service.CalculateIndicator(instance, Candles(1, 2, 4));

        AssertSeries(new double?[] { null, 1.5, 2.75 }, instance.Series["WWS"]);
    }

    [Fact]
    public void Swing_index_is_wilders_and_the_accumulative_one_sums_it()
    {
        var service = Registered();
        var inputs = new Dictionary<string, object> { ["LimitMoveValue"] = 1.0 };
        var si = service.CreateInstance("SwingIndex", inputs);
        var asi = service.CreateInstance("AccumulativeSwingIndex", inputs);

        service.CalculateIndicator(si, Candles(10, 11, 10.5));
        service.CalculateIndicator(asi, Candles(10, 11, 10.5));

        // 50 · (C−Cp + ½(C−O) + ¼(Cp−Op)) / R · K / L: R = 2 − 0 + 0, K = 2, then R = 2 + 0, K = 1.5.
        AssertSeries(new double?[] { null, 50, -18.75 }, si.Series["SI"]);
        // The accumulative series is the running sum of the swing index: 50, then 50 − 18.75 =
        // 31.25.
        AssertSeries(new double?[] { null, 50, 31.25 }, asi.Series["ASI"]);
    }

    [Fact]
    public void Frama_smoothing_factor_stays_at_most_one()
    {
        var service = Registered();
        var instance = service.CreateInstance("FrAMA", new Dictionary<string, object> { ["Period"] = 2 });

        // Steps of 5 with ranges of 2: the half windows do not overlap, the fractal dimension
        // falls below one, and the factor is held at 1, so FrAMA is the close itself.
        service.CalculateIndicator(instance, Candles(0, 5, 10, 15, 20, 25, 30));

        AssertSeries(new double?[] { 0, 5, 10, 15, 20, 25, 30 }, instance.Series["FrAMA"]);
    }

    [Theory]
    [InlineData("TimeSeriesMovingAverage", "TSMA", "Median")]
    [InlineData("TimeSeriesMovingAverage", "TSMA", "Weighted")]
    [InlineData("WellesWilderSmoothing", "WWS", "Median")]
    [InlineData("WellesWilderSmoothing", "WWS", "Weighted")]
    [InlineData("PriceROC", "ROC", "Median")]
    [InlineData("PriceROC", "ROC", "Weighted")]
    [InlineData("PriceVolumeTrend", "PVT", "Median")]
    [InlineData("PriceVolumeTrend", "PVT", "Weighted")]
    public void A_calculator_uses_the_chosen_source(string type, string output, string source)
    {
        var service = Registered();
        var candles = Wave();
        // Median is (H+L)/2 and Weighted is (H+L+2C)/4. A run on the default source with that
        // price written into Close must match the run that uses the source input. Volume is copied
        // for PVT.
        var prices = candles.Select(c => new OHLCData
        {
            Time = c.Time, Open = c.Open, High = c.High, Low = c.Low, Volume = c.Volume,
            Close = source == "Median" ? (c.High + c.Low) / 2 : (c.High + c.Low + 2 * c.Close) / 4
        }).ToList();
        var chosen = service.CreateInstance(type, new Dictionary<string, object> { ["Source"] = source });
        var onClose = service.CreateInstance(type);

        service.CalculateIndicator(chosen, candles);
        service.CalculateIndicator(onClose, prices);

        AssertSame(onClose.Series[output], chosen.Series[output], $"{type} {source}");
    }

    [Fact]
    public void Volume_shows_a_bar_without_volume_as_zero()
    {
        var service = Registered();
        var candles = Candles(1, 2, 3);
        candles[1].Volume = 0;
        var instance = service.CreateInstance("Volume");

        service.CalculateIndicator(instance, candles);

        // The zero-volume bar shows as 0, not as null; Direction 0, −1, 1 does not follow the
        // closes, which rise on every bar.
        AssertSeries(new double?[] { 100, 0, 102 }, instance.Series["Volume"]);
        AssertSeries(new double?[] { 0, -1, 1 }, instance.Series["Direction"]);
    }

    /// <summary>
    /// Every calculator continued from the state of a run over the first candles gives the values
    /// of a full run, with the state as kept in memory or as read back from the cache's JSON, and
    /// also when the earlier run ended before the indicator's first value, or when the candles
    /// have since moved on by some bars, or when the earlier run's last candle was still forming
    /// and has other prices now.
    /// </summary>
    [Theory]
    [InlineData(70, false)]
    [InlineData(70, true)]
    [InlineData(10, true)]
    [InlineData(1, false)]
    [InlineData(5, true)]
    [InlineData(80, false, 1)]
    [InlineData(70, true, 5)]
    [InlineData(80, false, 0, true)]
    [InlineData(70, true, 0, true)]
    public void Incremental_calculation_gives_the_full_values(int firstRun, bool stateFromJson, int moved = 0, bool lastChanged = false)
    {
        var service = Registered();
        var first = Wave();
        if (lastChanged)
        {
            // Only the first run sees this altered bar; the candles for the full and continued
            // runs keep its original prices, so a resume has to recompute the last bar it had.
            var forming = first[firstRun - 1];
            (forming.Open, forming.High, forming.Low, forming.Close, forming.Volume) =
                (forming.Open + 0.3, forming.High + 3, forming.Low - 3, forming.Close - 1.1, forming.Volume + 300);
        }
        // Wave(80 + moved) minus its first moved bars is the same series with a window that starts
        // moved minutes later, so the first run's early bars are no longer in the input.
        var candles = Wave(80 + moved).Skip(moved).ToList();

        foreach (var definition in service.GetAllDefinitions())
        {
            // The cast fails the test for any registered calculator that does not implement the
            // incremental interface.
            var calculator = (IIndicatorCalculatorEnhanced)service.GetCalculator(definition.Type)!;
            var full = service.CreateInstance(definition.Type);
            // A null state gives a full run; the state from the shorter first run is then passed
            // back in with the longer or moved candles.
            var expected = calculator.CalculateIncremental(candles, full, null, out _);

            var resumed = service.CreateInstance(definition.Type);
            calculator.CalculateIncremental(first.Take(firstRun).ToList(), resumed, null, out var state);
            if (stateFromJson)
                state.StateData = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(state.StateData))!;
            var actual = calculator.CalculateIncremental(candles, resumed, state, out _);

            // Both the returned series and every named series on the instance must match the full
            // run.
            AssertSame(expected, actual, definition.Type);
            foreach (var (name, series) in full.Series)
                AssertSame(series, resumed.Series[name], $"{definition.Type}.{name}");
        }
    }

    /// <summary>
    /// A state kept under other inputs is not continued, and one kept under the same inputs
    /// continues to the values of a fresh run.
    /// </summary>
    [Theory]
    [InlineData("ADX", "Period", 10)]
    [InlineData("AMA", "PeriodAMA", 12)]
    [InlineData("AMA", "Source", "High")]
    [InlineData("AMA", "ShiftAMA", 2)]
    [InlineData("Momentum", "Period", 10)]
    [InlineData("Momentum", "AppliedPrice", "Open")]
    [InlineData("ADXW", "Period", 10)]
    [InlineData("BollingerBands", "Length", 15)]
    [InlineData("BollingerBands", "StdDev", 3.0)]
    [InlineData("BollingerBands", "Source", "High")]
    [InlineData("BullsPower", "Length", 10)]
    [InlineData("CCI", "Length", 15)]
    [InlineData("DeMarker", "Period", 10)]
    [InlineData("ForceIndex", "Period", 10)]
    [InlineData("ForceIndex", "MAMethod", "EMA")]
    [InlineData("ForceIndex", "AppliedPrice", "High")]
    [InlineData("MACD", "FastLength", 10)]
    [InlineData("MACD", "SignalLength", 5)]
    [InlineData("MACD", "Source", "High")]
    [InlineData("MovingAverage", "Length", 15)]
    [InlineData("MovingAverage", "Method", "EMA")]
    [InlineData("MovingAverage", "Source", "High")]
    [InlineData("RSI", "Length", 10)]
    [InlineData("RSI", "Source", "High")]
    [InlineData("SAR", "Step", 0.03)]
    [InlineData("SAR", "Maximum", 0.3)]
    public void A_state_kept_under_other_inputs_is_not_continued(string type, string input, object value)
    {
        var service = Registered();
        var candles = Wave();
        var calculator = (IIndicatorCalculatorEnhanced)service.GetCalculator(type)!;

        // The expected values come from an instance created with the new input from the start.
        var fresh = service.CreateInstance(type, new() { [input] = value });
        var expected = calculator.CalculateIncremental(candles, fresh, null, out _);

        var changed = service.CreateInstance(type);
        // The state is taken on 70 bars under the default inputs; then only the instance's input
        // changes, and the state is left as it was.
        calculator.CalculateIncremental(candles.Take(70).ToList(), changed, null, out var state);
        changed.InputValues[input] = value;
        // The first pass must discard the state kept under the default inputs. The end of each
        // pass rebuilds the state on 70 bars under the new input, so the second pass checks that a
        // matching state continues to the fresh values.
        foreach (var run in new[] { "changed", "kept" })
        {
            AssertSame(expected, calculator.CalculateIncremental(candles, changed, state, out _), $"{type}.{input} {run}");
            foreach (var (name, series) in fresh.Series)
                AssertSame(series, changed.Series[name], $"{type}.{input} {run} {name}");
            calculator.CalculateIncremental(candles.Take(70).ToList(), changed, null, out state);
        }
    }

    [Fact]
    public void Recalculating_an_instance_on_other_candles_starts_afresh()
    {
        var service = Registered();
        var reused = service.CreateInstance("ADX");
        service.CalculateIndicator(reused, Wave());

        // The phase changes only the prices and the timestamps match the first wave's, so equal
        // times alone must not let the second run continue the first run's values.
        var other = Wave(phase: 1.5);
        service.CalculateIndicator(reused, other);

        var fresh = service.CreateInstance("ADX");
        service.CalculateIndicator(fresh, other);
        AssertSame(fresh.Values, reused.Values, "ADX");
    }

    [Fact]
    public void Too_few_candles_and_periods_at_their_bounds()
    {
        var service = Registered();
        var candles = Candles(1, 2, 3, 4);

        // RSI of length 4 needs four changes; four candles give only three, so every value stays
        // null.
        var rsi = service.CreateInstance("RSI", new Dictionary<string, object> { ["Length"] = 4 });
        service.CalculateIndicator(rsi, candles);
        Assert.All(rsi.Series["RSI"], v => Assert.Null(v.Value));

        var longer = service.CreateInstance("MovingAverage", new Dictionary<string, object> { ["Length"] = 5 });
        service.CalculateIndicator(longer, candles);
        Assert.All(longer.Values, v => Assert.Null(v.Value));

        // With the length equal to the candle count, only the last bar has a value: (1+2+3+4)/4 =
        // 2.5.
        var whole = service.CreateInstance("MovingAverage", new Dictionary<string, object> { ["Length"] = 4 });
        service.CalculateIndicator(whole, candles);
        AssertSeries(new double?[] { null, null, null, 2.5 }, whole.Values);

        foreach (var definition in service.GetAllDefinitions())
        {
            var none = service.CreateInstance(definition.Type);
            // Every registered indicator must accept an empty candle list and produce no values.
            service.CalculateIndicator(none, new List<OHLCData>());
            Assert.Empty(none.Values);
        }
    }
}
