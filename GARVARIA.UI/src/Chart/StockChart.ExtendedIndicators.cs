/*
 * Builds indicator series from the chart's Candles and registers them for drawing. Each Add method
 * first returns without changing anything if there are too few candles. Otherwise it records a
 * tuple in _indicatorConfigs unless a matching one exists, raises IndicatorChanged, and computes
 * values with a static calculator. It writes those values into _indicatorData and a color into
 * _indicatorColors under the same string key, then calls InvalidateVisual to repaint. Methods
 * whose values go to a separate oscillator panel also raise OscillatorAdded, or
 * MultiSeriesOscillatorAdded for the Gator pair, with a display label. IndicatorChanged fires
 * before the new values are stored, so a handler that reads _indicatorData at that moment still
 * sees the previous series for that key.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
    #region Extended Indicators

    /// <summary>
    /// Adds a weighted moving average of closing prices; its series is stored only in
    /// _indicatorData, and no OscillatorAdded event is raised for it.
    /// </summary>
    public void AddWMA(int period = 20, Color? color = null)
    {
        // With the default period 20, a chart of 19 or fewer candles makes this call a no-op: no
        // config entry, no event and no repaint.
        if (Candles.Count < period) return;

        // The check matches type and period together, so WMA 20 and WMA 50 each get their own
        // entry, while a repeated WMA 20 call adds nothing.
        if (!_indicatorConfigs.Any(c => c.Type == "WMA" && c.Period == period))
            _indicatorConfigs.Add(("WMA", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var closePrices = Candles.Select(c => c.Close).ToArray();
        var wmaValues = Indicators.MovingAverageIndicators.WMA(closePrices, period);
        // Keys embed the period, e.g. "WMA_20", so a repeated call replaces the array and color
        // under that key rather than adding a second series.
        _indicatorData[$"WMA_{period}"] = wmaValues;
        // The Violet fallback applies on every call, so calling again without a color replaces a
        // custom color set earlier.
        _indicatorColors[$"WMA_{period}"] = color ?? Colors.Violet;
        InvalidateVisual();
    }

    public void AddMomentum(int period = 10, Color? color = null)
    {
        // Momentum needs one candle more than the period: period 10 needs at least 11 candles, so
        // exactly 10 candles returns early.
        if (Candles.Count < period + 1) return;

        if (!_indicatorConfigs.Any(c => c.Type == "Momentum" && c.Period == period))
            _indicatorConfigs.Add(("Momentum", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var closePrices = Candles.Select(c => c.Close).ToArray();
        var momentumValues = Indicators.MomentumIndicator.Calculate(closePrices, period);
        var indicatorColor = color ?? Colors.Cyan;
        _indicatorData[$"Momentum_{period}"] = momentumValues;
        _indicatorColors[$"Momentum_{period}"] = indicatorColor;
        // The label handed to the panel, e.g. "Momentum (10)", is separate from the storage key
        // "Momentum_10".
        OscillatorAdded?.Invoke($"Momentum ({period})", momentumValues, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Follows the same path as Momentum, with the same period + 1 minimum and its own key prefix,
    /// label and Magenta default.
    /// </summary>
    public void AddROC(int period = 10, Color? color = null)
    {
        if (Candles.Count < period + 1) return;

        if (!_indicatorConfigs.Any(c => c.Type == "ROC" && c.Period == period))
            _indicatorConfigs.Add(("ROC", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var closePrices = Candles.Select(c => c.Close).ToArray();
        var rocValues = Indicators.ROCIndicator.Calculate(closePrices, period);
        var indicatorColor = color ?? Colors.Magenta;
        _indicatorData[$"ROC_{period}"] = rocValues;
        _indicatorColors[$"ROC_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"ROC ({period})", rocValues, indicatorColor);
        InvalidateVisual();
    }

    /// <summary>
    /// Stores the standard deviation of closes under "StdDev_{period}" with a Gray default; like
    /// WMA, it raises no OscillatorAdded.
    /// </summary>
    public void AddStdDev(int period = 20, Color? color = null)
    {
        if (Candles.Count < period) return;

        if (!_indicatorConfigs.Any(c => c.Type == "StdDev" && c.Period == period))
            _indicatorConfigs.Add(("StdDev", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var closePrices = Candles.Select(c => c.Close).ToArray();
        var stdDevValues = Indicators.StandardDeviationIndicator.Calculate(closePrices, period);
        _indicatorData[$"StdDev_{period}"] = stdDevValues;
        _indicatorColors[$"StdDev_{period}"] = color ?? Colors.Gray;
        InvalidateVisual();
    }

    /// <summary>
    /// Computes three bands in one call and stores them under separate keys that share one color;
    /// period 20 gives Env_Upper_20, Env_Middle_20 and Env_Lower_20.
    /// </summary>
    public void AddEnvelopes(int period = 20, double deviation = 0.1, Color? color = null)
    {
        if (Candles.Count < period) return;

        // Each period is recorded once, with its latest deviation, so a later call with another
        // period or deviation has a config entry for its own Env_*_{period} series.
        if (!_indicatorConfigs.Any(c => c.Type == "Envelopes" && c.Period == period && c.P1 == deviation))
        {
            // The deviation is compared exactly as a double, and the old entry for this period is
            // removed before the new one is added, so one period never holds two Envelopes
            // entries.
            _indicatorConfigs.RemoveAll(c => c.Type == "Envelopes" && c.Period == period);
            _indicatorConfigs.Add(("Envelopes", period, deviation, 0, 0));
        }

        IndicatorChanged?.Invoke();

        var closePrices = Candles.Select(c => c.Close).ToArray();
        var envelopes = Indicators.EnvelopesIndicator.Calculate(closePrices, period, deviation);
        var indicatorColor = color ?? Colors.Teal;
        // These keys carry no deviation, so a call with a new deviation for the same period
        // overwrites the existing bands.
        _indicatorData[$"Env_Upper_{period}"] = envelopes.Upper;
        _indicatorData[$"Env_Middle_{period}"] = envelopes.Middle;
        _indicatorData[$"Env_Lower_{period}"] = envelopes.Lower;
        _indicatorColors[$"Env_Upper_{period}"] = indicatorColor;
        _indicatorColors[$"Env_Middle_{period}"] = indicatorColor;
        _indicatorColors[$"Env_Lower_{period}"] = indicatorColor;
        InvalidateVisual();
    }

    public void AddIchimoku(int tenkanPeriod = 9, int kijunPeriod = 26, int senkouBPeriod = 52)
    {
        // The guard uses only senkouBPeriod, so the default call needs at least 52 candles
        // whatever the other two periods are.
        if (Candles.Count < senkouBPeriod) return;

        // The check is by type alone, so only one Ichimoku entry is ever recorded, holding the
        // periods from the first call, with the kijun and senkou B periods in the third and fourth
        // tuple slots.
        if (!_indicatorConfigs.Any(c => c.Type == "Ichimoku"))
            _indicatorConfigs.Add(("Ichimoku", tenkanPeriod, kijunPeriod, senkouBPeriod, 0));

        IndicatorChanged?.Invoke();

        // Works on full candles rather than closes; the four lines use fixed keys with no period,
        // so each call overwrites them.
        var result = Indicators.IchimokuIndicator.Calculate(Candles, tenkanPeriod, kijunPeriod, senkouBPeriod);
        _indicatorData["Ichimoku_Tenkan"] = result.TenkanSen;
        _indicatorData["Ichimoku_Kijun"] = result.KijunSen;
        _indicatorData["Ichimoku_SenkouA"] = result.SenkouSpanA;
        _indicatorData["Ichimoku_SenkouB"] = result.SenkouSpanB;
        // The colors are fixed because the method takes no color parameter; Tenkan and Senkou B
        // both use Red.
        _indicatorColors["Ichimoku_Tenkan"] = Colors.Red;
        _indicatorColors["Ichimoku_Kijun"] = Colors.Blue;
        _indicatorColors["Ichimoku_SenkouA"] = Colors.Green;
        _indicatorColors["Ichimoku_SenkouB"] = Colors.Red;
        InvalidateVisual();
    }

    public void AddParabolicSAR(double accelerationStart = 0.02, double accelerationMax = 0.2, Color? color = null)
    {
        // Two candles are enough; the tuple stores period 0, with the two acceleration factors in
        // the third and fourth slots.
        if (Candles.Count < 2) return;

        // As with Ichimoku, only one ParabolicSAR entry is recorded, whatever factors later calls
        // pass.
        if (!_indicatorConfigs.Any(c => c.Type == "ParabolicSAR"))
            _indicatorConfigs.Add(("ParabolicSAR", 0, accelerationStart, accelerationMax, 0));

        IndicatorChanged?.Invoke();

        // The calculator returns items carrying a Value; only those values are kept, as one array
        // under the fixed key "ParabolicSAR".
        var sarValues = Indicators.ParabolicSARIndicator.Calculate(Candles, accelerationStart, accelerationMax)
            .Select(p => p.Value).ToArray();
        _indicatorData["ParabolicSAR"] = sarValues;
        _indicatorColors["ParabolicSAR"] = color ?? Colors.Green;
        InvalidateVisual();
    }

    public void AddWilliamsR(int period = 14, Color? color = null)
    {
        // Williams %R needs only period candles (14 by default), while DeMarker and MFI below need
        // period + 1.
        if (Candles.Count < period) return;

        if (!_indicatorConfigs.Any(c => c.Type == "WilliamsR" && c.Period == period))
            _indicatorConfigs.Add(("WilliamsR", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var williamsRValues = Indicators.WilliamsRIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Magenta;
        _indicatorData[$"WilliamsR_{period}"] = williamsRValues;
        _indicatorColors[$"WilliamsR_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Williams %R ({period})", williamsRValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddDeMarker(int period = 14, Color? color = null)
    {
        // With the default period 14, at least 15 candles are required.
        if (Candles.Count < period + 1) return;

        if (!_indicatorConfigs.Any(c => c.Type == "DeMarker" && c.Period == period))
            _indicatorConfigs.Add(("DeMarker", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var deMarkerValues = Indicators.DeMarkerIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Yellow;
        _indicatorData[$"DeMarker_{period}"] = deMarkerValues;
        _indicatorColors[$"DeMarker_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"DeMarker ({period})", deMarkerValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddMFI(int period = 14, Color? color = null)
    {
        // Same period + 1 minimum as DeMarker; the values come from full candles and go to the
        // panel with an Orange default.
        if (Candles.Count < period + 1) return;

        if (!_indicatorConfigs.Any(c => c.Type == "MFI" && c.Period == period))
            _indicatorConfigs.Add(("MFI", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var mfiValues = Indicators.MFIIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Orange;
        _indicatorData[$"MFI_{period}"] = mfiValues;
        _indicatorColors[$"MFI_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"MFI ({period})", mfiValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddOBV(Color? color = null)
    {
        // OBV has no period, so any non-empty candle list is enough, and repeated calls overwrite
        // the single "OBV" series.
        if (Candles.Count == 0) return;

        if (!_indicatorConfigs.Any(c => c.Type == "OBV"))
            _indicatorConfigs.Add(("OBV", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var obvValues = Indicators.OBVIndicator.Calculate(Candles);
        var indicatorColor = color ?? Colors.Blue;
        _indicatorData["OBV"] = obvValues;
        _indicatorColors["OBV"] = indicatorColor;
        OscillatorAdded?.Invoke("OBV", obvValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddAccumulationDistribution(Color? color = null)
    {
        if (Candles.Count == 0) return;

        if (!_indicatorConfigs.Any(c => c.Type == "AD"))
            _indicatorConfigs.Add(("AD", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var adValues = Indicators.AccumDistributionIndicator.Calculate(Candles);
        var indicatorColor = color ?? Colors.Cyan;
        // The storage key "AD" differs from the panel label "A/D".
        _indicatorData["AD"] = adValues;
        _indicatorColors["AD"] = indicatorColor;
        OscillatorAdded?.Invoke("A/D", adValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddAwesomeOscillator(Color? color = null)
    {
        // A fixed minimum of 34 candles applies here and to the Accelerator and Gator oscillators,
        // so with 33 candles all three return early.
        if (Candles.Count < 34) return;

        if (!_indicatorConfigs.Any(c => c.Type == "AO"))
            _indicatorConfigs.Add(("AO", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var aoValues = Indicators.AwesomeOscillatorIndicator.Calculate(Candles);
        var indicatorColor = color ?? Colors.Green;
        _indicatorData["AO"] = aoValues;
        _indicatorColors["AO"] = indicatorColor;
        OscillatorAdded?.Invoke("AO", aoValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddAcceleratorOscillator(Color? color = null)
    {
        // Same 34-candle minimum and single fixed key as the Awesome Oscillator, with a Red
        // default.
        if (Candles.Count < 34) return;

        if (!_indicatorConfigs.Any(c => c.Type == "AC"))
            _indicatorConfigs.Add(("AC", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var acValues = Indicators.AcceleratorOscillatorIndicator.Calculate(Candles);
        var indicatorColor = color ?? Colors.Red;
        _indicatorData["AC"] = acValues;
        _indicatorColors["AC"] = indicatorColor;
        OscillatorAdded?.Invoke("AC", acValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddForceIndex(int period = 13, Color? color = null)
    {
        // The guard ignores the period, so two candles are enough even with period 13, and the
        // calculator can receive fewer candles than the period.
        if (Candles.Count < 2) return;

        if (!_indicatorConfigs.Any(c => c.Type == "ForceIndex" && c.Period == period))
            _indicatorConfigs.Add(("ForceIndex", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var forceIndexValues = Indicators.ForceIndexIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Blue;
        _indicatorData[$"ForceIndex_{period}"] = forceIndexValues;
        _indicatorColors[$"ForceIndex_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Force Index ({period})", forceIndexValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddGatorOscillator(Color? upperColor = null, Color? lowerColor = null)
    {
        // Produces two series under fixed keys, each with its own default color, and sends them to
        // the panel in one MultiSeriesOscillatorAdded call instead of two OscillatorAdded calls.
        if (Candles.Count < 34) return;

        if (!_indicatorConfigs.Any(c => c.Type == "GatorOscillator"))
            _indicatorConfigs.Add(("GatorOscillator", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        // Each half is sent as a histogram whose positive and negative bars share one color, with
        // LineThickness 0.
        var gatorData = Indicators.GatorOscillatorIndicator.Calculate(Candles);
        var upperColorValue = upperColor ?? Colors.Green;
        var lowerColorValue = lowerColor ?? Colors.Red;
        // Both halves are stored and handed to the oscillator panel.
        _indicatorData["Gator_Upper"] = gatorData.Upper;
        _indicatorData["Gator_Lower"] = gatorData.Lower;
        _indicatorColors["Gator_Upper"] = upperColorValue;
        _indicatorColors["Gator_Lower"] = lowerColorValue;
        // The panel receives both halves under the label "Gator": Upper above zero, Lower below.
        MultiSeriesOscillatorAdded?.Invoke("Gator", string.Empty, new List<Oscillators.OscillatorSeries>
        {
            new Oscillators.OscillatorSeries { Name = "Upper", Values = gatorData.Upper, RenderMode = Oscillators.OscillatorRenderMode.Histogram, HistogramPositiveColor = upperColorValue, HistogramNegativeColor = upperColorValue, LineThickness = 0 },
            new Oscillators.OscillatorSeries { Name = "Lower", Values = gatorData.Lower, RenderMode = Oscillators.OscillatorRenderMode.Histogram, HistogramPositiveColor = lowerColorValue, HistogramNegativeColor = lowerColorValue, LineThickness = 0 }
        }, null, true);
        InvalidateVisual();
    }

    public void AddFractals(Color? upColor = null, Color? downColor = null)
    {
        // At least five candles are needed; the values are stored under the fixed key "Fractals",
        // and no panel event is raised.
        if (Candles.Count < 5) return;

        if (!_indicatorConfigs.Any(c => c.Type == "Fractals"))
            _indicatorConfigs.Add(("Fractals", 0, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var fractalsValues = Indicators.FractalsIndicator.Calculate(Candles);
        _indicatorData["Fractals"] = fractalsValues;
        // The series gets one color, upColor or its Green fallback.
        _indicatorColors["Fractals"] = upColor ?? Colors.Green;
        InvalidateVisual();
    }

    public void AddBearsPower(int period = 13, Color? color = null)
    {
        // Bears Power needs only period candles, 13 by default; its key, label and Red default
        // follow the per-period pattern.
        if (Candles.Count < period) return;

        if (!_indicatorConfigs.Any(c => c.Type == "BearsPower" && c.Period == period))
            _indicatorConfigs.Add(("BearsPower", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var bearsPowerValues = Indicators.BearsPowerIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Red;
        _indicatorData[$"BearsPower_{period}"] = bearsPowerValues;
        _indicatorColors[$"BearsPower_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Bears Power ({period})", bearsPowerValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddBullsPower(int period = 13, Color? color = null)
    {
        // Mirrors Bears Power with the same period minimum, differing only in key prefix, label
        // and Green default.
        if (Candles.Count < period) return;

        if (!_indicatorConfigs.Any(c => c.Type == "BullsPower" && c.Period == period))
            _indicatorConfigs.Add(("BullsPower", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var bullsPowerValues = Indicators.BullsPowerIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Green;
        _indicatorData[$"BullsPower_{period}"] = bullsPowerValues;
        _indicatorColors[$"BullsPower_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"Bulls Power ({period})", bullsPowerValues, indicatorColor);
        InvalidateVisual();
    }

    public void AddRVI(int period = 10, Color? color = null)
    {
        // RVI needs period + 1 candles, so the default period 10 requires at least 11.
        if (Candles.Count < period + 1) return;

        if (!_indicatorConfigs.Any(c => c.Type == "RVI" && c.Period == period))
            _indicatorConfigs.Add(("RVI", period, 0, 0, 0));

        IndicatorChanged?.Invoke();

        var rviValues = Indicators.RVIIndicator.Calculate(Candles, period);
        var indicatorColor = color ?? Colors.Green;
        _indicatorData[$"RVI_{period}"] = rviValues;
        _indicatorColors[$"RVI_{period}"] = indicatorColor;
        OscillatorAdded?.Invoke($"RVI ({period})", rviValues, indicatorColor);
        InvalidateVisual();
    }

    #endregion
}
