/*
 * Adds indicator series to the chart and removes them again, keeping a config list, per-key value
 * arrays and colours in step. Each Add method checks that there are enough candles and records a
 * config tuple once. It then raises IndicatorChanged, writes one double per candle into
 * _indicatorData with a colour in _indicatorColors, and invalidates the visual. Volume, the
 * facilitation index and non-overlay registered indicators also raise MultiSeriesOscillatorAdded
 * to get their own pane. Registered indicators are computed by an IndicatorService over converted
 * OHLC records and realigned by position onto the candle array. RemoveIndicator wipes every
 * computed series and calls RecalculateIndicators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Oscillators;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Avalonia.Controls.Control
{
    /// <summary>
    /// Simple moving average of closes, stored under SMA_{period}. With fewer candles than the
    /// period (say 10 candles and period 20) it returns without touching config or data.
    /// </summary>
    public void AddSMA(int period, Color? color = null)
    {
        if (Candles.Count < period)
            return;

        // The duplicate check matches type and period, so several SMA periods can coexist.
        // Repeating a period only recomputes it and overwrites its data and colour.
        if (!_indicatorConfigs.Any(c => c.Item1 == "SMA" && c.Item2 == period))
            _indicatorConfigs.Add(("SMA", period, 0, 0, 0));
        // IndicatorChanged is raised even when the config entry already existed.
        IndicatorChanged?.Invoke();

        var values = Candles
            .Select(c => c.Close)
            .ToArray();
        _indicatorData[$"SMA_{period}"] = MovingAverageIndicators.SMA(values, period);
        _indicatorColors[$"SMA_{period}"] = color ?? Colors.Orange;
        InvalidateVisual();
    }

    /// <summary>
    /// Same flow as AddSMA but with an exponential average, stored under EMA_{period}.
    /// </summary>
    public void AddEMA(int period, Color? color = null)
    {
        if (Candles.Count < period)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "EMA" && c.Item2 == period))
            _indicatorConfigs.Add(("EMA", period, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var values = Candles
            .Select(c => c.Close)
            .ToArray();
        _indicatorData[$"EMA_{period}"] = MovingAverageIndicators.EMA(values, period);
        _indicatorColors[$"EMA_{period}"] = color ?? Colors.Cyan;
        InvalidateVisual();
    }

    public void AddAMA(int period = 10, int fastPeriod = 2, int slowPeriod = 30, Color? color = null)
    {
        if (Candles.Count < period)
            return;

        // The check matches the name alone, and the data always goes under the single key AMA, so
        // only one AMA series exists at a time.
        if (!_indicatorConfigs.Any(c => c.Item1 == "AMA"))
            _indicatorConfigs.Add(("AMA", period, fastPeriod, slowPeriod, 0));
        IndicatorChanged?.Invoke();

        _indicatorData["AMA"] = CalculateAdaptiveMovingAverage(period, fastPeriod, slowPeriod);
        _indicatorColors["AMA"] = color ?? Colors.Red;
        InvalidateVisual();
    }

    /// <summary>
    /// VIDYA needs cmoPeriod + emaPeriod - 1 candles before its first adaptive value; the defaults
    /// give 9 + 12 - 1 = 20.
    /// </summary>
    public void AddVIDYA(int cmoPeriod = 9, int emaPeriod = 12, Color? color = null)
    {
        if (Candles.Count < cmoPeriod + emaPeriod - 1)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "VIDYA"))
            _indicatorConfigs.Add(("VIDYA", cmoPeriod, emaPeriod, 0, 0));
        IndicatorChanged?.Invoke();

        _indicatorData["VIDYA"] = CalculateVidya(cmoPeriod, emaPeriod);
        _indicatorColors["VIDYA"] = color ?? Colors.Red;
        InvalidateVisual();
    }

    /// <summary>
    /// Three smoothed median-price lines with fixed periods 13, 8 and 5, shifted forward 8, 5 and 3
    /// bars. The 13-candle minimum matches the longest period.
    /// </summary>
    public void AddAlligator(Color? jawColor = null, Color? teethColor = null, Color? lipsColor = null)
    {
        if (Candles.Count < 13)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "Alligator"))
            _indicatorConfigs.Add(("Alligator", 0, 0, 0, 0));
        IndicatorChanged?.Invoke();

        _indicatorData["Alligator_Jaw"] = CalculateSmmaMedian(13, 8);
        _indicatorData["Alligator_Teeth"] = CalculateSmmaMedian(8, 5);
        _indicatorData["Alligator_Lips"] = CalculateSmmaMedian(5, 3);
        _indicatorColors["Alligator_Jaw"] = jawColor ?? Colors.DodgerBlue;
        _indicatorColors["Alligator_Teeth"] = teethColor ?? Colors.Red;
        _indicatorColors["Alligator_Lips"] = lipsColor ?? Colors.LimeGreen;
        InvalidateVisual();
    }

    public void AddVolume(Color? color = null)
    {
        if (Candles.Count == 0)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "Volume"))
            _indicatorConfigs.Add(("Volume", 0, 0, 0, 0));
        IndicatorChanged?.Invoke();

        // Volume is kept both as chart data and as a histogram pane, and both hold the same array
        // instance.
        var values = CalculateVolumeValues();
        var resolvedColor = color ?? Colors.DodgerBlue;

        _indicatorData["Volume"] = values;
        _indicatorColors["Volume"] = resolvedColor;

        MultiSeriesOscillatorAdded?.Invoke(
            "Volume",
            string.Empty,
            new List<OscillatorSeries>
            {
                new OscillatorSeries
                {
                    Name = "Volume",
                    Values = values,
                    RenderMode = OscillatorRenderMode.Histogram,
                    HistogramPositiveColor = resolvedColor,
                    HistogramNegativeColor = Colors.IndianRed,
                    LineThickness = 0
                }
            },
            null,
            false);

        InvalidateVisual();
    }

    /// <summary>
    /// Market facilitation index is the bar range divided by volume, drawn as a histogram pane.
    /// Bars with zero or negative volume stay NaN and show as gaps.
    /// </summary>
    public void AddMarketFacilitationIndex(Color? color = null)
    {
        if (Candles.Count == 0)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "MarketFacilitationIndex"))
            _indicatorConfigs.Add(("MarketFacilitationIndex", 0, 0, 0, 0));
        IndicatorChanged?.Invoke();

        var values = CalculateMarketFacilitationIndexValues();
        var resolvedColor = color ?? Colors.LimeGreen;

        _indicatorData["MarketFacilitationIndex"] = values;
        _indicatorColors["MarketFacilitationIndex"] = resolvedColor;

        MultiSeriesOscillatorAdded?.Invoke(
            "Market Facilitation Index",
            string.Empty,
            new List<OscillatorSeries>
            {
                new OscillatorSeries
                {
                    Name = "MFI",
                    Values = values,
                    RenderMode = OscillatorRenderMode.Histogram,
                    HistogramPositiveColor = resolvedColor,
                    HistogramNegativeColor = Colors.IndianRed,
                    LineThickness = 0
                }
            },
            null,
            false);

        InvalidateVisual();
    }

    /// <summary>
    /// Returns false on a blank type, no candles, no service, an unknown definition, a render with
    /// no series, or any exception from the service. A service passed in is cached into
    /// IndicatorService when none is set, so later calls can omit it.
    /// </summary>
    public bool AddRegisteredIndicator(string indicatorType, GARVARIA.Application.Services.IndicatorService? indicatorService = null)
    {
        if (string.IsNullOrWhiteSpace(indicatorType) || Candles.Count == 0)
            return false;

        var service = indicatorService ?? IndicatorService;
        if (service == null)
            return false;
        if (IndicatorService == null)
            IndicatorService = service;

        GARVARIA.Domain.Models.Indicators.IndicatorDefinition? definition = service.GetDefinition(indicatorType);
        if (definition == null)
            return false;

        try
        {
            // The instance is calculated over the full candle history each time, so calling again
            // recomputes everything.
            var instance = service.CreateInstance(indicatorType, null);
            service.CalculateIndicator(instance, ToOhlcData());

            // The config name is also the prefix of every overlay data key this indicator writes.
            var configName = ToGenericIndicatorName(indicatorType);
            if (!RenderRegisteredIndicator(instance, definition, configName))
                return false;

            // The config is recorded only after rendering succeeded, so a failed render leaves no
            // entry behind.
            if (!_indicatorConfigs.Any(c => c.Item1 == configName))
                _indicatorConfigs.Add((configName, 0, 0, 0, 0));
            IndicatorChanged?.Invoke();

            InvalidateVisual();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Converts chart candles into the service's record type one to one, in the same order. Candle
    /// Time is read as Unix milliseconds and becomes a UTC DateTime.
    /// </summary>
    private List<GARVARIA.Domain.Models.OHLCData> ToOhlcData()
    {
        var data = new List<GARVARIA.Domain.Models.OHLCData>(Candles.Count);
        for (int i = 0; i < Candles.Count; i++)
        {
            var candle = Candles[i];
            data.Add(new GARVARIA.Domain.Models.OHLCData
            {
                Time = DateTimeOffset.FromUnixTimeMilliseconds(candle.Time).UtcDateTime,
                Open = candle.Open,
                High = candle.High,
                Low = candle.Low,
                Close = candle.Close,
                Volume = candle.Volume
            });
        }

        return data;
    }

    private bool RenderRegisteredIndicator(
        GARVARIA.Domain.Models.Indicators.IndicatorInstance instance,
        GARVARIA.Domain.Models.Indicators.IndicatorDefinition definition,
        string configName)
    {
        // Series are built first, so an indicator that produced nothing returns false before any
        // existing data is disturbed.
        var sourceSeries = BuildRegisteredSeries(instance, definition);
        if (sourceSeries.Count == 0)
            return false;

        // Clears earlier overlay keys for this config so a series that the new run no longer
        // produces does not linger.
        RemoveRegisteredIndicatorData(configName);

        var displayName = string.IsNullOrWhiteSpace(definition.DisplayName) ? definition.Type : definition.DisplayName;
        _genericIndicatorDisplayNames[configName] = displayName;

        // Overlay series are drawn on the price chart under keys of the form
        // configName:seriesName; the series index drives the fallback colour.
        if (definition.IsOverlay)
        {
            for (int i = 0; i < sourceSeries.Count; i++)
            {
                var (seriesName, values) = sourceSeries[i];
                var valueKey = configName + ":" + seriesName;
                _indicatorData[valueKey] = values;
                _indicatorColors[valueKey] = GetRegisteredSeriesColor(instance, seriesName, i);
            }
            return true;
        }

        // Non-overlay indicators get a line pane named after the display name; the zero line
        // depends on the type name.
        var paneName = displayName;
        _genericOscillatorPaneNames[configName] = paneName;
        var oscillatorSeries = new List<OscillatorSeries>(sourceSeries.Count);
        for (int i = 0; i < sourceSeries.Count; i++)
        {
            var (seriesName, values) = sourceSeries[i];
            oscillatorSeries.Add(new OscillatorSeries
            {
                Name = seriesName,
                Values = values,
                LineColor = GetRegisteredSeriesColor(instance, seriesName, i),
                RenderMode = OscillatorRenderMode.Line,
                LineThickness = 1.5
            });
        }

        MultiSeriesOscillatorAdded?.Invoke(
            paneName,
            string.Empty,
            oscillatorSeries,
            null,
            ShouldShowZeroLine(definition.Type));
        return true;
    }

    /// <summary>
    /// The colon in the prefix keeps a config such as MA from removing keys of MACD, because MACD:x
    /// does not start with MA:.
    /// </summary>
    private void RemoveRegisteredIndicatorData(string configName)
    {
        var keys = _indicatorData.Keys
            .Where(k => k.StartsWith(configName + ":", StringComparison.Ordinal))
            .ToList();

        foreach (var key in keys)
        {
            _indicatorData.Remove(key);
            _indicatorColors.Remove(key);
        }
    }

    /// <summary>
    /// Tries three sources in order and stops at the first that yields anything: declared outputs,
    /// then every raw series, then the single Values list.
    /// </summary>
    private List<(string Name, double[] Values)> BuildRegisteredSeries(
        GARVARIA.Domain.Models.Indicators.IndicatorInstance instance,
        GARVARIA.Domain.Models.Indicators.IndicatorDefinition definition)
    {
        var result = new List<(string Name, double[] Values)>();

        if (definition.Outputs.Count > 0)
        {
            // Outputs are taken in their declared Order; an output missing from instance.Series is
            // skipped rather than failing.
            foreach (var output in definition.Outputs.OrderBy(o => o.Order))
            {
                if (instance.Series.TryGetValue(output.Name, out var points))
                {
                    var displayName = string.IsNullOrWhiteSpace(output.DisplayName) ? output.Name : output.DisplayName;
                    result.Add((displayName, ToIndicatorArray(points)));
                }
            }
        }

        if (result.Count == 0 && instance.Series.Count > 0)
        {
            // The raw series are sorted by key so their order, and therefore their fallback
            // colours, stays stable between runs.
            foreach (var pair in instance.Series.OrderBy(kvp => kvp.Key))
                result.Add((pair.Key, ToIndicatorArray(pair.Value)));
        }

        if (result.Count == 0 && instance.Values.Count > 0)
        {
            // A lone value list is labelled with ShortName, or with Type when that is blank.
            var label = string.IsNullOrWhiteSpace(definition.ShortName) ? definition.Type : definition.ShortName;
            result.Add((label, ToIndicatorArray(instance.Values)));
        }

        return result;
    }

    /// <summary>
    /// Aligns by position, not by time: point i lands on candle i and null values become NaN. With
    /// 100 candles and 95 points, indices 95 to 99 stay NaN; surplus points are dropped.
    /// </summary>
    private double[] ToIndicatorArray(IReadOnlyList<(DateTime Time, double? Value)> values)
    {
        var result = CreateNaNArray(Candles.Count);
        var count = Math.Min(values.Count, result.Length);
        for (int i = 0; i < count; i++)
            result[i] = values[i].Value ?? double.NaN;
        return result;
    }

    private static Color GetRegisteredSeriesColor(
        GARVARIA.Domain.Models.Indicators.IndicatorInstance instance,
        string seriesName,
        int index)
    {
        // Series-specific style keys are checked before general ones, and the first value that
        // parses wins.
        var styleKeys = new[]
        {
            seriesName + "LineColor",
            seriesName + "Color",
            "LineColor",
            "Color",
            "UpColor"
        };

        foreach (var key in styleKeys)
        {
            if (instance.StyleValues.TryGetValue(key, out var value)
                && TryParseIndicatorColor(value, out var color))
            {
                return color;
            }
        }

        // When no style colour is found, the palette cycles every eight series; index 9 gives 9 %
        // 8 = 1, which is Orange.
        return (index % 8) switch
        {
            0 => Colors.DodgerBlue,
            1 => Colors.Orange,
            2 => Colors.LimeGreen,
            3 => Colors.Magenta,
            4 => Colors.Cyan,
            5 => Colors.Yellow,
            6 => Colors.Red,
            _ => Colors.White
        };
    }

    /// <summary>
    /// Accepts a Color value directly, otherwise its string form. If Color.Parse throws, a
    /// case-insensitive lookup of a static Colors property is tried, so "dodgerblue" matches. The
    /// out value is DodgerBlue whenever false is returned.
    /// </summary>
    private static bool TryParseIndicatorColor(object? value, out Color color)
    {
        color = Colors.DodgerBlue;
        if (value == null)
            return false;

        if (value is Color directColor)
        {
            color = directColor;
            return true;
        }

        var raw = value.ToString();
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        try
        {
            color = Color.Parse(raw);
            return true;
        }
        catch
        {
            var named = typeof(Colors)
                .GetProperty(raw, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase)
                ?.GetValue(null);
            if (named is Color namedColor)
            {
                color = namedColor;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring test, so a type such as StochasticRSI also hides the zero line.
    /// </summary>
    private static bool ShouldShowZeroLine(string indicatorType)
    {
        return !indicatorType.Contains("Volume", StringComparison.OrdinalIgnoreCase)
            && !indicatorType.Contains("RSI", StringComparison.OrdinalIgnoreCase)
            && !indicatorType.Contains("Stochastic", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adaptive average: the efficiency ratio (net change over the period divided by the sum of
    /// bar-to-bar changes) blends the fast and slow constants, and the blend is squared. With the
    /// defaults, fast = 2/3 and slow = 2/31. A ratio of 1 gives 0.667² ≈ 0.444, and a ratio of 0
    /// gives 0.0645² ≈ 0.0042. Indices before period - 1 stay NaN.
    /// </summary>
    private double[] CalculateAdaptiveMovingAverage(int period, int fastPeriod, int slowPeriod)
    {
        var count = Candles.Count;
        var result = CreateNaNArray(count);
        if (count < period || period <= 0 || fastPeriod <= 0 || slowPeriod <= 0)
            return result;

        var prices = new double[count];
        for (int i = 0; i < count; i++)
            prices[i] = Candles[i].Close;

        var fast = 2.0 / (fastPeriod + 1.0);
        var slow = 2.0 / (slowPeriod + 1.0);
        // Seeds the average with the close at period - 1, so the loop always has a previous value.
        result[period - 1] = prices[period - 1];

        for (int i = period; i < count; i++)
        {
            var change = Math.Abs(prices[i] - prices[i - period]);
            double volatility = 0;
            // Since i ≥ period, j - 1 never goes below zero; the sum is recomputed per bar,
            // costing period steps each.
            for (int j = i - period + 1; j <= i; j++)
                volatility += Math.Abs(prices[j] - prices[j - 1]);

            // Flat prices give zero volatility, which is treated as efficiency 0, the slowest
            // smoothing.
            var efficiency = volatility > 0 ? change / volatility : 0.0;
            var smoothing = efficiency * (fast - slow) + slow;
            var previous = double.IsNaN(result[i - 1]) ? prices[i - 1] : result[i - 1];
            result[i] = previous + smoothing * smoothing * (prices[i] - previous);
        }

        return result;
    }

    /// <summary>
    /// Volatility-weighted EMA. The step weight is k·|CMO|, so for emaPeriod 12, k = 2/13 ≈ 0.154,
    /// and a CMO of 0.5 puts weight 0.077 on the current close.
    /// </summary>
    private double[] CalculateVidya(int cmoPeriod, int emaPeriod)
    {
        var count = Candles.Count;
        var result = CreateNaNArray(count);
        if (count == 0 || cmoPeriod <= 0 || emaPeriod <= 0)
            return result;

        var prices = new double[count];
        for (int i = 0; i < count; i++)
            prices[i] = Candles[i].Close;

        var k = 2.0 / (emaPeriod + 1.0);
        var startIndex = cmoPeriod + emaPeriod - 1;
        // Bars before startIndex copy the closes instead of NaN, so the line starts on the price.
        for (int i = 0; i < count && i < startIndex; i++)
            result[i] = prices[i];

        for (int i = startIndex; i < count; i++)
        {
            var cmo = Math.Abs(CalculateCmo(prices, i, cmoPeriod));
            var previous = double.IsNaN(result[i - 1]) ? prices[i - 1] : result[i - 1];
            result[i] = prices[i] * k * cmo + previous * (1.0 - k * cmo);
        }

        return result;
    }

    /// <summary>
    /// Chande momentum over the last period one-bar changes ending at index, giving a value in
    /// -1..1. Gains 3 and losses 1 give (3 - 1) / 4 = 0.5. It returns 0 when there is too little
    /// history or the index is out of range.
    /// </summary>
    private static double CalculateCmo(double[] prices, int index, int period)
    {
        if (index < period || index >= prices.Length)
            return 0;

        double gains = 0;
        double losses = 0;
        for (int i = 0; i < period; i++)
        {
            var delta = prices[index - i] - prices[index - i - 1];
            if (delta > 0)
                gains += delta;
            else
                losses -= delta;
        }

        var denominator = gains + losses;
        // The negated comparison also turns a NaN sum into 0 instead of a NaN result.
        return !(denominator > 0) ? 0 : (gains - losses) / denominator;
    }

    /// <summary>
    /// Smoothed average of (High + Low) / 2: a plain mean of the first period medians seeds index
    /// period - 1, then each bar is (previous·(period - 1) + median) / period. For period 5,
    /// previous 10 and median 15 give (40 + 15) / 5 = 11.
    /// </summary>
    private double[] CalculateSmmaMedian(int period, int shift)
    {
        var count = Candles.Count;
        var result = CreateNaNArray(count);
        if (count < period || period <= 0)
            return result;

        double prevSmma = 0;
        for (int i = 0; i < period; i++)
            prevSmma += (Candles[i].High + Candles[i].Low) / 2.0;
        result[period - 1] = prevSmma / period;

        for (int i = period; i < count; i++)
        {
            var median = (Candles[i].High + Candles[i].Low) / 2.0;
            result[i] = (result[i - 1] * (period - 1) + median) / period;
        }

        return ShiftForward(result, shift);
    }

    private double[] CalculateVolumeValues()
    {
        var count = Candles.Count;
        // Not NaN-filled: every candle gets a value, and negative volume is clamped to 0.
        var values = new double[count];
        for (int i = 0; i < count; i++)
            values[i] = Candles[i].Volume >= 0 ? Candles[i].Volume : 0;
        return values;
    }

    private double[] CalculateMarketFacilitationIndexValues()
    {
        var count = Candles.Count;
        var values = CreateNaNArray(count);
        for (int i = 0; i < count; i++)
        {
            var volume = Candles[i].Volume;
            if (volume <= 0)
                continue;

            values[i] = (Candles[i].High - Candles[i].Low) / volume;
        }

        return values;
    }

    /// <summary>
    /// Moves value i to i + shift; the first shift slots become NaN and the last shift values are
    /// dropped. A shift of zero or less returns the same array instance.
    /// </summary>
    private static double[] ShiftForward(double[] values, int shift)
    {
        if (shift <= 0)
            return values;

        var result = CreateNaNArray(values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            var target = i + shift;
            if (target >= values.Length)
                break;
            result[target] = values[i];
        }
        return result;
    }

    /// <summary>
    /// NaN marks a candle with no indicator value.
    /// </summary>
    private static double[] CreateNaNArray(int length)
    {
        var result = new double[length];
        Array.Fill(result, double.NaN);
        return result;
    }

    /// <summary>
    /// Bollinger bands of closes under three fixed keys, and the check matches the name alone. An
    /// explicit colour is used for all three lines; otherwise the bands are light blue and the
    /// middle is white.
    /// </summary>
    public void AddBollingerBands(int period = 20, double stdDev = 2.0, Color? color = null)
    {
        if (Candles.Count < period)
            return;

        if (!_indicatorConfigs.Any(c => c.Item1 == "BB"))
            _indicatorConfigs.Add(("BB", period, stdDev, 0, 0));
        IndicatorChanged?.Invoke();

        var values = Candles
            .Select(c => c.Close)
            .ToArray();
        var bands = BollingerBandsIndicator.Calculate(values, period, stdDev);
        _indicatorData["BB_Upper"] = bands.Upper;
        _indicatorData["BB_Middle"] = bands.Middle;
        _indicatorData["BB_Lower"] = bands.Lower;
        _indicatorColors["BB_Upper"] = color ?? Colors.LightBlue;
        _indicatorColors["BB_Middle"] = color ?? Colors.White;
        _indicatorColors["BB_Lower"] = color ?? Colors.LightBlue;
        InvalidateVisual();
    }

    /// <summary>
    /// Matches the config name exactly, so RemoveIndicator("SMA") drops every SMA period. When
    /// nothing matches it returns before anything is cleared.
    /// </summary>
    public void RemoveIndicator(string name)
    {
        var removed = _indicatorConfigs.RemoveAll(c => c.Item1 == name);
        if (removed == 0)
            return;

        // All data, colours and oscillator panes are cleared, not only this indicator's, so
        // RecalculateIndicators has to rebuild the remaining configs.
        _indicatorData.Clear();
        _indicatorColors.Clear();
        _genericIndicatorDisplayNames.Remove(name);
        _genericOscillatorPaneNames.Clear();
        _indicatorVisuals.Remove(name);

        OscillatorRemoved?.Invoke("ALL");

        RecalculateIndicators();
        IndicatorChanged?.Invoke();
        InvalidateVisual();
    }
}
