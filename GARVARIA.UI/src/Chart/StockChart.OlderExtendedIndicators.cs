/*
 * Adds technical indicators to the chart, one Add method per indicator, and each method takes the
 * same steps. It returns without doing anything if there are too few candles, and records a config
 * tuple in _indicatorConfigs only if a matching one isn't there yet. It then raises
 * IndicatorChanged and computes the series from Candles with an Indicators class. The series and
 * its colour go into _indicatorData and _indicatorColors under a string key, oscillator-style
 * methods also raise OscillatorAdded, and InvalidateVisual asks for a redraw.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace GARVARIA.UI.Chart
{
    public partial class StockChart : Control
    {
        #region TRIX
        /// <summary>
        /// TRIX needs three times the period in candles, so the default period 14 needs at least
        /// 42, and with 41 the call returns before anything is recorded.
        /// </summary>
        public void AddTRIX(int period = 14, Color? color = null)
        {
            if (Candles.Count < period * 3) return;
            
            // The config list holds one entry per type and period, so repeated calls don't
            // duplicate it, but every call below still recomputes and overwrites the stored series
            // and colour. For example, AddTRIX(14, Colors.Red) followed by AddTRIX(14) leaves the
            // colour Green again.
            if (!_indicatorConfigs.Any(c => c.Type == "TRIX" && c.Period == period))
            {
                _indicatorConfigs.Add(("TRIX", period, 0, 0, 0));
            }
            
            // IndicatorChanged fires before this call's series is stored, so handlers that read
            // _indicatorData at this point see the earlier contents.
            IndicatorChanged?.Invoke();
            // Only closing prices are passed, as an array aligned index for index with Candles.
            var trixData = Indicators.TRIXIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            var col = color ?? Colors.Green;
            
            // The key includes the period, so TRIX lines with different periods sit side by side,
            // while a repeat with the same period replaces its entry.
            _indicatorData[$"TRIX_{period}"] = trixData;
            _indicatorColors[$"TRIX_{period}"] = col;
            // The event is raised on every call, including repeats with the same period.
            OscillatorAdded?.Invoke($"TRIX ({period})", trixData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region ADX
        /// <summary>
        /// ADX needs period + 1 candles (15 for the default 14), and it takes the whole Candles
        /// list rather than just closes.
        /// </summary>
        public void AddADX(int period = 14, Color? adxColor = null, Color? plusColor = null, Color? minusColor = null)
        {
            if (Candles.Count < period + 1) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "ADX" && c.Period == period))
            {
                _indicatorConfigs.Add(("ADX", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            // The result carries three series: ADX itself, +DI and -DI.
            var result = Indicators.AvgDirIndexIndicator.Calculate(Candles, period);
            var adxCol = adxColor ?? Colors.White;
            var plusCol = plusColor ?? Colors.Green;
            var minusCol = minusColor ?? Colors.Red;
            
            // All three series are stored under separate keys sharing the period suffix, each with
            // its own colour.
            _indicatorData[$"ADX_{period}"] = result.ADX;
            _indicatorColors[$"ADX_{period}"] = adxCol;
            _indicatorData[$"ADX_Plus_{period}"] = result.PlusDI;
            _indicatorColors[$"ADX_Plus_{period}"] = plusCol;
            _indicatorData[$"ADX_Minus_{period}"] = result.MinusDI;
            _indicatorColors[$"ADX_Minus_{period}"] = minusCol;
            
            // Only the ADX line is passed to OscillatorAdded, and the +DI and -DI series are
            // reachable only through the dictionaries.
            OscillatorAdded?.Invoke($"ADX ({period})", result.ADX, adxCol);
            
            InvalidateVisual();
        }
        #endregion
        
        #region DEMA
        /// <summary>
        /// DEMA needs at least period candles (20 for the default).
        /// </summary>
        public void AddDEMA(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "DEMA" && c.Period == period))
            {
                _indicatorConfigs.Add(("DEMA", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var demaData = Indicators.DEMAIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            
            // No OscillatorAdded event is raised for DEMA, so the series is kept only in the
            // dictionaries.
            _indicatorData[$"DEMA_{period}"] = demaData;
            _indicatorColors[$"DEMA_{period}"] = color ?? Colors.Orange;
            
            InvalidateVisual();
        }
        #endregion
        
        #region WMA
        /// <summary>
        /// WMA is computed by the shared MovingAverageIndicators helper over closes and needs at
        /// least period candles.
        /// </summary>
        public void AddWMA(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "WMA" && c.Period == period))
            {
                _indicatorConfigs.Add(("WMA", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var wmaData = Indicators.MovingAverageIndicators.WMA(Candles.Select(c => c.Close).ToArray(), period);
            
            // As with DEMA, the weighted average is stored without raising OscillatorAdded.
            _indicatorData[$"WMA_{period}"] = wmaData;
            _indicatorColors[$"WMA_{period}"] = color ?? Colors.Violet;
            
            InvalidateVisual();
        }
        #endregion
        
        #region Momentum
        /// <summary>
        /// Momentum compares each close with one period back, so it needs period + 1 candles, for
        /// example 11 for the default 10.
        /// </summary>
        public void AddMomentum(int period = 10, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "Momentum" && c.Period == period))
            {
                _indicatorConfigs.Add(("Momentum", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var momData = Indicators.MomentumIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            var col = color ?? Colors.Cyan;
            
            // Stored under "Momentum_{period}" and also handed to OscillatorAdded with a label
            // such as "Momentum (10)".
            _indicatorData[$"Momentum_{period}"] = momData;
            _indicatorColors[$"Momentum_{period}"] = col;
            OscillatorAdded?.Invoke($"Momentum ({period})", momData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region ROC
        /// <summary>
        /// Like Momentum, ROC needs period + 1 candles because each value looks back a full period.
        /// </summary>
        public void AddROC(int period = 10, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "ROC" && c.Period == period))
            {
                _indicatorConfigs.Add(("ROC", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var rocData = Indicators.ROCIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            var col = color ?? Colors.Magenta;
            
            // The ROC series is stored and raised with a Magenta default colour.
            _indicatorData[$"ROC_{period}"] = rocData;
            _indicatorColors[$"ROC_{period}"] = col;
            OscillatorAdded?.Invoke($"ROC ({period})", rocData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region StandardDeviation
        /// <summary>
        /// Standard deviation over closes needs at least period candles.
        /// </summary>
        public void AddStdDev(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "StdDev" && c.Period == period))
            {
                _indicatorConfigs.Add(("StdDev", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var stdData = Indicators.StandardDeviationIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period);
            
            // Stored without raising OscillatorAdded.
            _indicatorData[$"StdDev_{period}"] = stdData;
            _indicatorColors[$"StdDev_{period}"] = color ?? Colors.Gray;
            
            InvalidateVisual();
        }
        #endregion
        
        #region Envelopes
        /// <summary>
        /// Envelopes are the one config here keyed by deviation as well as period, and the
        /// deviation goes in the tuple's third slot.
        /// </summary>
        public void AddEnvelopes(int period = 20, double deviation = 0.1, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            // A matching period with a different deviation counts as a change. Calling (20, 0.1)
            // and then (20, 0.2) removes ("Envelopes", 20, 0.1, 0, 0) and adds ("Envelopes", 20,
            // 0.2, 0, 0), so each period keeps a single entry.
            if (!_indicatorConfigs.Any(c => c.Type == "Envelopes" && c.Period == period && c.Item3 == deviation))
            {
                _indicatorConfigs.RemoveAll(c => c.Type == "Envelopes" && c.Period == period);
                _indicatorConfigs.Add(("Envelopes", period, deviation, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var env = Indicators.EnvelopesIndicator.Calculate(Candles.Select(c => c.Close).ToArray(), period, deviation);
            var col = color ?? Colors.Teal;
            
            // The data keys carry only the period, so a new deviation overwrites the three bands
            // instead of adding a second set.
            _indicatorData[$"Env_Upper_{period}"] = env.Upper;
            _indicatorData[$"Env_Middle_{period}"] = env.Middle;
            _indicatorData[$"Env_Lower_{period}"] = env.Lower;
            // All three bands share one colour.
            _indicatorColors[$"Env_Upper_{period}"] = col;
            _indicatorColors[$"Env_Middle_{period}"] = col;
            _indicatorColors[$"Env_Lower_{period}"] = col;
            
            InvalidateVisual();
        }
        #endregion
        
        #region Ichimoku
        /// <summary>
        /// The candle check uses only senkouBPeriod, so the default needs 52 candles, and the other
        /// periods are not checked against the count.
        /// </summary>
        public void AddIchimoku(int tenkanPeriod = 9, int kijunPeriod = 26, int senkouBPeriod = 52)
        {
            if (Candles.Count < senkouBPeriod) return;
            
            // Only the type is compared, so the first call's periods stay in the config list and
            // later calls with other periods still recompute and overwrite the four series.
            if (!_indicatorConfigs.Any(c => c.Type == "Ichimoku"))
            {
                // The tuple holds the three periods in its Period, third and fourth slots.
                _indicatorConfigs.Add(("Ichimoku", tenkanPeriod, kijunPeriod, senkouBPeriod, 0));
            }
            
            IndicatorChanged?.Invoke();
            var ichimoku = Indicators.IchimokuIndicator.Calculate(Candles, tenkanPeriod, kijunPeriod, senkouBPeriod);
            
            // Keys have no period suffix, so at most one Ichimoku set is stored at a time.
            _indicatorData["Ichimoku_Tenkan"] = ichimoku.TenkanSen;
            _indicatorData["Ichimoku_Kijun"] = ichimoku.KijunSen;
            _indicatorData["Ichimoku_SenkouA"] = ichimoku.SenkouSpanA;
            _indicatorData["Ichimoku_SenkouB"] = ichimoku.SenkouSpanB;
            // Colours are fixed here and cannot be set by the caller, and Tenkan and Senkou B both
            // use Red.
            _indicatorColors["Ichimoku_Tenkan"] = Colors.Red;
            _indicatorColors["Ichimoku_Kijun"] = Colors.Blue;
            _indicatorColors["Ichimoku_SenkouA"] = Colors.Green;
            _indicatorColors["Ichimoku_SenkouB"] = Colors.Red;
            
            InvalidateVisual();
        }
        #endregion
        
        #region ParabolicSAR
        /// <summary>
        /// Parabolic SAR needs only two candles, and it records 0 as its period with the
        /// acceleration start and maximum in the third and fourth slots.
        /// </summary>
        public void AddParabolicSAR(double accelerationStart = 0.02, double accelerationMax = 0.2, Color? color = null)
        {
            if (Candles.Count < 2) return;
            
            // As with Ichimoku, a later call with other acceleration values keeps the first
            // recorded tuple but replaces the stored series.
            if (!_indicatorConfigs.Any(c => c.Type == "ParabolicSAR"))
            {
                _indicatorConfigs.Add(("ParabolicSAR", 0, accelerationStart, accelerationMax, 0));
            }
            
            IndicatorChanged?.Invoke();
            var sar = Indicators.ParabolicSARIndicator.Calculate(Candles, accelerationStart, accelerationMax);
            // The calculator returns points, and only their Value fields are kept, as a double
            // array in candle order.
            var sarValues = sar.Select(p => p.Value).ToArray();
            var col = color ?? Colors.Green;
            
            _indicatorData["ParabolicSAR"] = sarValues;
            _indicatorColors["ParabolicSAR"] = col;
            
            InvalidateVisual();
        }
        #endregion
        
        #region WilliamsR
        /// <summary>
        /// Williams %R uses the whole candle list and needs at least period candles.
        /// </summary>
        public void AddWilliamsR(int period = 14, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "WilliamsR" && c.Period == period))
            {
                _indicatorConfigs.Add(("WilliamsR", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var wrData = Indicators.WilliamsRIndicator.Calculate(Candles, period);
            var col = color ?? Colors.Magenta;
            
            // Stored and raised as an oscillator with the label "Williams %R (period)".
            _indicatorData[$"WilliamsR_{period}"] = wrData;
            _indicatorColors[$"WilliamsR_{period}"] = col;
            OscillatorAdded?.Invoke($"Williams %R ({period})", wrData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region DeMarker
        /// <summary>
        /// DeMarker needs period + 1 candles, one more than Williams %R, and is computed from the
        /// whole candle list.
        /// </summary>
        public void AddDeMarker(int period = 14, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "DeMarker" && c.Period == period))
            {
                _indicatorConfigs.Add(("DeMarker", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var dmiData = Indicators.DeMarkerIndicator.Calculate(Candles, period);
            var col = color ?? Colors.Yellow;
            
            // Stored and raised under the DeMarker name with a Yellow default colour.
            _indicatorData[$"DeMarker_{period}"] = dmiData;
            _indicatorColors[$"DeMarker_{period}"] = col;
            OscillatorAdded?.Invoke($"DeMarker ({period})", dmiData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region MFI
        /// <summary>
        /// MFI needs period + 1 candles and takes the whole Candles list.
        /// </summary>
        public void AddMFI(int period = 14, Color? color = null)
        {
            if (Candles.Count < period + 1) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "MFI" && c.Period == period))
            {
                _indicatorConfigs.Add(("MFI", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var mfiData = Indicators.MFIIndicator.Calculate(Candles, period);
            var col = color ?? Colors.Orange;
            
            // Stored and raised with an Orange default colour.
            _indicatorData[$"MFI_{period}"] = mfiData;
            _indicatorColors[$"MFI_{period}"] = col;
            OscillatorAdded?.Invoke($"MFI ({period})", mfiData, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region OBV
        /// <summary>
        /// OBV has no period: any non-empty candle list is enough, and the config tuple is all
        /// zeros.
        /// </summary>
        public void AddOBV(Color? color = null)
        {
            if (Candles.Count == 0) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "OBV"))
            {
                _indicatorConfigs.Add(("OBV", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var obv = Indicators.OBVIndicator.Calculate(Candles);
            var col = color ?? Colors.Blue;
            
            // A fixed key means repeated calls replace the single OBV series.
            _indicatorData["OBV"] = obv;
            _indicatorColors["OBV"] = col;
            OscillatorAdded?.Invoke("OBV", obv, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region AccumulationDistribution
        /// <summary>
        /// Accumulation/Distribution is recorded under the type "AD" and, like OBV, runs on any
        /// non-empty candle list.
        /// </summary>
        public void AddAccumulationDistribution(Color? color = null)
        {
            if (Candles.Count == 0) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "AD"))
            {
                _indicatorConfigs.Add(("AD", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var ad = Indicators.AccumDistributionIndicator.Calculate(Candles);
            var col = color ?? Colors.Cyan;
            
            // Stored as "AD" but raised with the label "A/D".
            _indicatorData["AD"] = ad;
            _indicatorColors["AD"] = col;
            OscillatorAdded?.Invoke("A/D", ad, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region AwesomeOscillator
        /// <summary>
        /// The Awesome Oscillator takes no parameters and returns early with fewer than 34 candles.
        /// </summary>
        public void AddAwesomeOscillator(Color? color = null)
        {
            if (Candles.Count < 34) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "AO"))
            {
                _indicatorConfigs.Add(("AO", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var ao = Indicators.AwesomeOscillatorIndicator.Calculate(Candles);
            var col = color ?? Colors.Green;
            
            // Stored under the fixed key "AO" and raised as an oscillator.
            _indicatorData["AO"] = ao;
            _indicatorColors["AO"] = col;
            OscillatorAdded?.Invoke("AO", ao, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region AcceleratorOscillator
        /// <summary>
        /// The Accelerator Oscillator uses the same 34-candle minimum as AO.
        /// </summary>
        public void AddAcceleratorOscillator(Color? color = null)
        {
            if (Candles.Count < 34) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "AC"))
            {
                _indicatorConfigs.Add(("AC", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var ac = Indicators.AcceleratorOscillatorIndicator.Calculate(Candles);
            var col = color ?? Colors.Red;
            
            // Stored under the fixed key "AC" and raised with a Red default colour.
            _indicatorData["AC"] = ac;
            _indicatorColors["AC"] = col;
            OscillatorAdded?.Invoke("AC", ac, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region ForceIndex
        /// <summary>
        /// Force Index checks only for two candles whatever the period, so a period of 13 is
        /// accepted with as few as two candles.
        /// </summary>
        public void AddForceIndex(int period = 13, Color? color = null)
        {
            if (Candles.Count < 2) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "ForceIndex" && c.Period == period))
            {
                _indicatorConfigs.Add(("ForceIndex", period, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var fi = Indicators.ForceIndexIndicator.Calculate(Candles, period);
            var col = color ?? Colors.Blue;
            
            // The period suffix lets several Force Index lines coexist.
            _indicatorData[$"ForceIndex_{period}"] = fi;
            _indicatorColors[$"ForceIndex_{period}"] = col;
            OscillatorAdded?.Invoke($"Force Index ({period})", fi, col);
            
            InvalidateVisual();
        }
        #endregion
        
        #region GatorOscillator
        /// <summary>
        /// The Gator Oscillator needs 34 candles and produces an upper and a lower series with
        /// separate colours.
        /// </summary>
        public void AddGatorOscillator(Color? upperColor = null, Color? lowerColor = null)
        {
            if (Candles.Count < 34) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "GatorOscillator"))
            {
                _indicatorConfigs.Add(("GatorOscillator", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var gator = Indicators.GatorOscillatorIndicator.Calculate(Candles);
            var uCol = upperColor ?? Colors.Green;
            var lCol = lowerColor ?? Colors.Red;
            
            // Both halves are stored, but only the upper series is passed to OscillatorAdded.
            _indicatorData["Gator_Upper"] = gator.Upper;
            _indicatorData["Gator_Lower"] = gator.Lower;
            _indicatorColors["Gator_Upper"] = uCol;
            _indicatorColors["Gator_Lower"] = lCol;
            OscillatorAdded?.Invoke("Gator", gator.Upper, uCol);
            
            InvalidateVisual();
        }
        #endregion
        
        #region Fractals
        /// <summary>
        /// Fractals need at least five candles and store one series under the fixed key "Fractals".
        /// </summary>
        public void AddFractals(Color? upColor = null, Color? downColor = null)
        {
            if (Candles.Count < 5) return;
            
            if (!_indicatorConfigs.Any(c => c.Type == "Fractals"))
            {
                _indicatorConfigs.Add(("Fractals", 0, 0, 0, 0));
            }
            
            IndicatorChanged?.Invoke();
            var fractals = Indicators.FractalsIndicator.Calculate(Candles);
            var uCol = upColor ?? Colors.Green;
            
            // Only the up colour is written to _indicatorColors for this key.
            _indicatorData["Fractals"] = fractals;
            _indicatorColors["Fractals"] = uCol;

            // No OscillatorAdded event is raised, so after the redraw request the series is kept
            // only in the dictionaries.
            InvalidateVisual();
        }
        #endregion
    }
}
