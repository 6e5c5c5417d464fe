/*
 * Adds the chart's public feed, drawing and indicator API to the control. Candle methods post
 * their work to the UI thread, append or replace bars, and move the viewport to the newest bar
 * when auto-scroll is on or the view already reaches the data's end. Indicator methods share
 * several stores. `_indicatorConfigs` holds name/period/parameter tuples for persistence.
 * `_indicatorData` and `_indicatorColors` hold series keyed by strings such as `SMA_20`.
 * `_indicatorVisuals` holds styling per indicator name. `GetIndicatorSnapshot` merges configs with
 * visuals, and `ApplyIndicatorSnapshot` clears the stores and replays the matching Add methods.
 * Oscillators are also announced through events so a host can draw them in separate panes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Oscillators;
using GARVARIA.UI.Chart.Rendering;

namespace GARVARIA.UI.Chart
{
    public partial class StockChart : Control
    {
        public event Action? CrosshairMeasureDeactivated;
        
        /// <summary>
        /// Recomputed through GetChartRect on every read, so it reflects the current layout rather
        /// than a cached rectangle.
        /// </summary>
        public Rect ChartBounds => GetChartRect();

        /// <summary>Number of candles in active set.</summary>
        public int CandleCount => Candles?.Count ?? 0;

        /// <summary>
        /// Safe to call from a non-UI thread because the collection and viewport are only touched
        /// inside the posted action. Example: viewport 100..200 (width 100), add makes Count 201,
        /// ChartShiftBars 5 gives newEnd 206 and StartIndex 106, keeping the zoom width.
        /// </summary>
        public void AddCandle(Candle candle)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Candles.Add(candle);
                // Candles.Count - 1 is now the index of the new bar. An EndIndex at or past it
                // means the user was already viewing the right edge. A view scrolled back into
                // history stays where it is unless auto-scroll is on.
                if (_isAutoScrollEnabled || _viewport.EndIndex >= Candles.Count - 1)
                {
                    int width = _viewport.EndIndex - _viewport.StartIndex;
                    int newEnd = Candles.Count + ChartShiftBars;
                    _viewport.EndIndex = newEnd;
                    // The clamp keeps StartIndex non-negative. With width 300, Count 50 and shift
                    // 5, newEnd is 55 and start becomes 0, so the visible span narrows to 55
                    // rather than keeping 300.
                    _viewport.StartIndex = Math.Max(0, newEnd - width);
                }
                InvalidateVisual();
            });
        }

        /// <summary>
        /// Replaces the newest bar in place, as for a still-forming candle. On an empty collection
        /// the posted action does nothing and no redraw is requested.
        /// </summary>
        public void UpdateLastCandle(Candle candle)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (Candles.Count > 0)
                {
                    Candles[Candles.Count - 1] = candle;
                    int newEnd = Candles.Count + ChartShiftBars;
                    // The EndIndex != newEnd test skips re-pinning when the view already ends at
                    // newEnd. Without auto-scroll, a view whose end sits at or after the last
                    // index is moved to newEnd once, keeping its width.
                    if (_isAutoScrollEnabled || (_viewport.EndIndex >= Candles.Count - 1 && _viewport.EndIndex != newEnd))
                    {
                        int width = _viewport.EndIndex - _viewport.StartIndex;
                        _viewport.EndIndex = newEnd;
                        _viewport.StartIndex = Math.Max(0, newEnd - width);
                    }
                    InvalidateVisual();
                }
            });
        }

        /// <summary>
        /// The sequence is enumerated only when the posted action runs on the UI thread, not at
        /// call time. Any change the caller makes to it before then is included in the copy.
        /// </summary>
        public void SetCandles(IEnumerable<Candle> candles)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Candles = new ObservableCollection<Candle>(candles);
            });
        }

        /// <summary>
        /// Runs on the calling thread without dispatching. It picks the first candle, in collection
        /// order, whose Time is at or after the timestamp. If no candle qualifies, the viewport is
        /// left unchanged.
        /// </summary>
        public void ScrollToTime(long timestamp)
        {
            // Find index of candle with this timestamp
            for (int i = 0; i < Candles.Count; i++)
            {
                if (Candles[i].Time >= timestamp)
                {
                    // Center view on this candle
                    int width = _viewport.EndIndex - _viewport.StartIndex;
                    // Example: width 100 and match at i=500 give start 450 and end 550. A match at
                    // i=20 clamps start to 0 and end to 100, so that candle is not centred.
                    int halfWidth = width / 2;
                    _viewport.StartIndex = Math.Max(0, i - halfWidth);
                    _viewport.EndIndex = _viewport.StartIndex + width;
                    InvalidateVisual();
                    break;
                }
            }
        }

        /// <summary>
        /// Goes into `_drawingObjects`, the list that RemoveDrawingObject and ClearDrawingObjects
        /// work on. AddHorizontalLine and AddAlertLine use `_drawingManager` instead.
        /// </summary>
        public void AddDrawingObject(DrawingObject drawingObject)
        {
            _drawingObjects.Add(drawingObject);
            InvalidateVisual();
        }

        /// <summary>
        /// Removes only the first drawing whose Key matches, so any duplicates stay. Returns false
        /// without a redraw when nothing matches. Only `_drawingObjects` is searched.
        /// </summary>
        public bool RemoveDrawingObject(string key)
        {
            var drawing = _drawingObjects.FirstOrDefault(d => d.Key == key);
            if (drawing != null)
            {
                _drawingObjects.Remove(drawing);
                InvalidateVisual();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empties `_drawingObjects` only. Lines added through `_drawingManager` are not affected
        /// here.
        /// </summary>
        public void ClearDrawingObjects()
        {
            _drawingObjects.Clear();
            InvalidateVisual();
        }

        // Convenience methods for common drawings
        public void AddHorizontalLine(double price, Color? color = null)
        {
            // The line colour defaults to yellow when no colour is given.
            var line = new HorizontalLine(price)
            {
                LineColor = color ?? Colors.Yellow
            };
            _drawingManager.AddDrawing(line);
            InvalidateVisual();
        }

        public void AddAlertLine(double price, Color? color = null, ulong alertId = 0)
        {
            // When no colour is passed, the line keeps whatever LineColor AlertLine sets itself.
            // alertId defaults to 0.
            var line = new AlertLine(price, alertId);
            if (color.HasValue)
                line.LineColor = color.Value;
            _drawingManager.AddDrawing(line);
            InvalidateVisual();
        }

        public void AddFibonacciRetracements(int startIndex, double startPrice, int endIndex, double endPrice, Color? color = null)
        {
            var fibo = new FibonacciRetracements(startIndex, startPrice, endIndex, endPrice)
            {
                LineColor = color ?? Colors.Yellow
            };
            // Routed through AddDrawingObject, so the retracement lands in `_drawingObjects` and
            // can be removed by its Key.
            AddDrawingObject(fibo);
        }

        // Indicator methods
        public void AddSMA(int period, Color? color = null)
        {
            // With fewer candles than the period, it returns before recording a config. The
            // indicator is then absent from later snapshots, which also applies during
            // ApplyIndicatorSnapshot if candles are not yet loaded.
            if (Candles.Count < period) return;
            
            // Add to config if not already there
            if (!_indicatorConfigs.Any(c => c.Name == "SMA" && c.Period == period))
                _indicatorConfigs.Add(("SMA", period, 0, 0, 0));
            // Raised before the series is computed and even when the config already existed.
            // Listeners that read GetIndicatorSnapshot see the config entry, not necessarily the
            // new data.
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var sma = MovingAverageIndicators.SMA(closes, period);
            
            // The key includes the period, so SMA 20 and SMA 50 coexist as `SMA_20` and `SMA_50`.
            // Calling again with the same period recomputes and overwrites the entry.
            _indicatorData[$"SMA_{period}"] = sma;
            _indicatorColors[$"SMA_{period}"] = color ?? Colors.Orange;
            InvalidateVisual();
        }

        public void AddEMA(int period, Color? color = null)
        {
            if (Candles.Count < period) return;
            if (!_indicatorConfigs.Any(c => c.Name == "EMA" && c.Period == period))
                _indicatorConfigs.Add(("EMA", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var ema = MovingAverageIndicators.EMA(closes, period);
            
            _indicatorData[$"EMA_{period}"] = ema;
            _indicatorColors[$"EMA_{period}"] = color ?? Colors.Cyan;
            InvalidateVisual();
        }

        public void AddBollingerBands(int period = 20, double stdDev = 2.0)
        {
            if (Candles.Count < period) return;
            // The config is de-duplicated by name only, so at most one BB entry is recorded. Each
            // call recomputes and overwrites the fixed `BB_Upper`, `BB_Middle` and `BB_Lower`
            // keys.
            if (!_indicatorConfigs.Any(c => c.Name == "BB"))
                _indicatorConfigs.Add(("BB", period, stdDev, 0, 0));
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var bb = BollingerBandsIndicator.Calculate(closes, period, stdDev);
            
            _indicatorData["BB_Upper"] = bb.Upper;
            _indicatorData["BB_Middle"] = bb.Middle;
            _indicatorData["BB_Lower"] = bb.Lower;
            _indicatorColors["BB_Upper"] = Colors.LightBlue;
            _indicatorColors["BB_Middle"] = Colors.White;
            _indicatorColors["BB_Lower"] = Colors.LightBlue;
            InvalidateVisual();
        }

        public void RemoveIndicator(string name)
        {
            // Data keys are matched by prefix while configs are matched by exact name. "SMA"
            // removes `SMA_20` and `SMA_50`, and "MACD" removes both `MACD` and `MACD_Signal`. Any
            // other key that starts with the same text is removed too.
            var keysToRemove = _indicatorData.Keys.Where(k => k.StartsWith(name)).ToList();
            foreach (var key in keysToRemove)
            {
                _indicatorData.Remove(key);
                _indicatorColors.Remove(key);
            }
            _indicatorConfigs.RemoveAll(c => c.Name == name);
            IndicatorChanged?.Invoke();
            InvalidateVisual();
        }

        /// <summary>
        /// Leaves `_indicatorVisuals` in place. ApplyIndicatorSnapshot clears those separately.
        /// </summary>
        public void ClearIndicators()
        {
            _indicatorData.Clear();
            _indicatorColors.Clear();
            _indicatorConfigs.Clear();
            IndicatorChanged?.Invoke();
            InvalidateVisual();
        }

        // Event for oscillator indicators (RSI, MACD, Stochastic, etc.)
        public event Action<string, double[], Color>? OscillatorAdded;
        public event Action<string>? OscillatorRemoved;
        public event Action? IndicatorChanged;

        /// <summary>
        /// Stores styling by indicator name, replacing any earlier entry. Empty or null names are
        /// ignored. No redraw is requested.
        /// </summary>
        public void SetIndicatorVisuals(IndicatorConfigSnapshot snap)
        {
            if (string.IsNullOrEmpty(snap.Name)) return;
            _indicatorVisuals[snap.Name] = snap;
        }

        public void ClearIndicatorVisuals(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            _indicatorVisuals.Remove(name);
        }

        /// <summary>
        /// Produces one entry per recorded config, in insertion order. Visuals are looked up by
        /// name only, so every config with that name, such as SMA 20 and SMA 50, gets the same
        /// styling.
        /// </summary>
        public IReadOnlyList<IndicatorConfigSnapshot> GetIndicatorSnapshot()
        {
            // Merge in any explicit visuals set via SetIndicatorVisuals so they survive
            // a re-render (e.g., when indicators get recalculated after timeframe changes).
            return _indicatorConfigs.Select(c =>
            {
                var basic = new IndicatorConfigSnapshot(c.Name, c.Period, c.Param, c.Param2, c.Param3);
                if (_indicatorVisuals.TryGetValue(c.Name, out var visual))
                {
                    // Only the styling fields are copied from the stored visual. Name, Period and
                    // the three parameters always come from the live config, so a stale visual
                    // cannot change an indicator's calculation settings.
                    basic = basic with
                    {
                        MainColorHex = visual.MainColorHex,
                        SignalColorHex = visual.SignalColorHex,
                        LineThickness = visual.LineThickness,
                        IsMainDashed = visual.IsMainDashed,
                        IsSignalDashed = visual.IsSignalDashed,
                        Level1 = visual.Level1,
                        Level2 = visual.Level2,
                        ScaleManual = visual.ScaleManual,
                        ScaleMin = visual.ScaleMin,
                        ScaleMax = visual.ScaleMax,
                    };
                }
                return basic;
            }).ToList();
        }

        /// <summary>
        /// Re-apply a persisted set of indicators. Clears existing oscillators first
        /// so the chart only shows what's in the snapshot.
        /// </summary>
        public void ApplyIndicatorSnapshot(IReadOnlyList<IndicatorConfigSnapshot>? snapshot)
        {
            // A null snapshot leaves the chart untouched, while an empty list clears all
            // indicators, oscillators and visuals.
            if (snapshot is null) return;
            ClearIndicators();
            ClearOscillators();
            _indicatorVisuals.Clear();

            // Visuals are stashed only when some field differs from the defaults checked here: no
            // colours or levels, automatic scale, thickness 1.5 and solid lines. An all-default
            // entry leaves no `_indicatorVisuals` record.
            foreach (var snap in snapshot)
            {
                // Stash the visuals so re-rendering can find them (e.g., reload from
                // a template, or an indicator that recalculates when period changes).
                if (!string.IsNullOrEmpty(snap.MainColorHex) ||
                    !string.IsNullOrEmpty(snap.SignalColorHex) ||
                    snap.Level1.HasValue || snap.Level2.HasValue ||
                    snap.ScaleManual ||
                    snap.LineThickness != 1.5 || snap.IsMainDashed || snap.IsSignalDashed)
                {
                    _indicatorVisuals[snap.Name] = snap;
                }

                // Any exception from one entry is swallowed, so the remaining entries are still
                // applied.
                try
                {
                    // Names not listed are skipped silently. The parameters are read back in the
                    // same slots the Add methods record them in. MACD stores Period 0 with (12,
                    // 26, 9) in Param..Param3. STOCH stores the %D period in Param. BB stores the
                    // deviation in Param.
                    switch (snap.Name)
                    {
                        case "SMA":             AddSMA(snap.Period); break;
                        case "EMA":             AddEMA(snap.Period); break;
                        case "WMA":             AddWMA(snap.Period); break;
                        case "DEMA":            AddDEMA(snap.Period); break;
                        case "TEMA":            AddTEMA(snap.Period); break;
                        case "TRIX":            AddTRIX(snap.Period); break;
                        case "FrAMA":           AddFrAMA(snap.Period); break;
                        case "BB":              AddBollingerBands(snap.Period, snap.Param); break;
                        case "Envelopes":       AddEnvelopes(snap.Period, snap.Param); break;
                        case "Ichimoku":        AddIchimoku(snap.Period, (int)snap.Param, (int)snap.Param2); break;
                        case "ParabolicSAR":    AddParabolicSAR(snap.Param, snap.Param2); break;
                        case "RSI":             AddRSI(snap.Period); break;
                        case "MACD":            AddMACD((int)snap.Param, (int)snap.Param2, (int)snap.Param3); break;
                        case "OsMA":            AddOsMA((int)snap.Param, (int)snap.Param2, (int)snap.Param3); break;
                        case "STOCH":           AddStochastic(snap.Period, (int)snap.Param); break;
                        case "CCI":             AddCCI(snap.Period); break;
                        case "ATR":             AddATR(snap.Period); break;
                        case "ADX":             AddADX(snap.Period); break;
                        case "Momentum":        AddMomentum(snap.Period); break;
                        case "ROC":             AddPriceROC(snap.Period); break;
                        case "StdDev":          AddStdDev(snap.Period); break;
                        case "WilliamsR":       AddWilliamsR(snap.Period); break;
                        case "DeMarker":        AddDeMarker(snap.Period); break;
                        case "MFI":             AddMFI(snap.Period); break;
                        case "OBV":             AddOBV(); break;
                        case "AD":              AddAccumulationDistribution(); break;
                        case "AO":              AddAwesomeOscillator(); break;
                        case "AC":              AddAcceleratorOscillator(); break;
                        case "ForceIndex":      AddForceIndex(snap.Period); break;
                        case "GatorOscillator": AddGatorOscillator(); break;
                        case "Fractals":        AddFractals(); break;
                        case "BearsPower":      AddBearsPower(snap.Period); break;
                        case "BullsPower":      AddBullsPower(snap.Period); break;
                        case "RVI":             AddRVI(snap.Period); break;
                        case "Chaikin":         AddChaikinOscillator(snap.Period, (int)snap.Param); break;
                        case "Aroon":           AddAroon(snap.Period); break;
                        case "AroonOsc":        AddAroonOscillator(snap.Period); break;
                        case "ChaikinVol":      AddChaikinVolatility(snap.Period, (int)snap.Param); break;
                        case "WilliamsAD":      AddWilliamsAccumulationDistribution(); break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public event Action<int, int, double, double>? ViewportChanged;

        /// <summary>
        /// The series is stored in the main indicator dictionaries under `RSI_{period}` and also
        /// passed through OscillatorAdded with a display title such as "RSI (14)".
        /// </summary>
        public void AddRSI(int period = 14, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "RSI" && c.Period == period))
                _indicatorConfigs.Add(("RSI", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var rsi = RSIIndicator.Calculate(closes, period);
            
            var oscillatorColor = color ?? Colors.Magenta;
            
            _indicatorData[$"RSI_{period}"] = rsi;
            _indicatorColors[$"RSI_{period}"] = oscillatorColor;
            
            OscillatorAdded?.Invoke($"RSI ({period})", rsi, oscillatorColor);
            InvalidateVisual();
        }

        public void AddMACD(int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9, Color? macdColor = null, Color? signalColor = null, Color? histogramColor = null)
        {
            // Guards on the slow period, which is normally the longest window. The config records
            // Period 0 with fast, slow and signal periods in the parameter slots, and is
            // de-duplicated by name only.
            if (Candles.Count < slowPeriod) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "MACD"))
                _indicatorConfigs.Add(("MACD", 0, fastPeriod, slowPeriod, signalPeriod));
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var macdData = MACDIndicator.Calculate(closes, fastPeriod, slowPeriod, signalPeriod);
            
            // Colors
            var lineColor = macdColor ?? Colors.Blue;
            var sigColor = signalColor ?? Colors.Orange;

            // Store Multi-Series Data
            _indicatorData["MACD"] = macdData.MACDLine;
            _indicatorColors["MACD"] = lineColor;
            
            _indicatorData["MACD_Signal"] = macdData.SignalLine;
            _indicatorColors["MACD_Signal"] = sigColor;

            // Calculate Histogram: Diff = MACD - Signal
            var hist = new double[macdData.MACDLine.Length];
            // Each bar is MACD minus signal, such as 0.8 - 0.5 = 0.3. A NaN in either input, as in
            // the warm-up bars, gives NaN so the histogram leaves a gap. SignalLine is indexed
            // using MACDLine's length.
            for (int i = 0; i < hist.Length; i++)
            {
                if (!double.IsNaN(macdData.MACDLine[i]) && !double.IsNaN(macdData.SignalLine[i]))
                {
                    hist[i] = macdData.MACDLine[i] - macdData.SignalLine[i];
                }
                else
                {
                    hist[i] = double.NaN;
                }
            }
            
            // Use new Multi-Series API
            var series = new List<OscillatorSeries>
            {
                new OscillatorSeries { 
                    Name = "Histogram", 
                    Values = hist, 
                    RenderMode = OscillatorRenderMode.Histogram,
                    HistogramPositiveColor = Color.Parse("#26A69A"),
                    HistogramNegativeColor = Color.Parse("#EF5350"),
                    LineThickness = 0
                },
                new OscillatorSeries { 
                    Name = "MACD", 
                    Values = macdData.MACDLine, 
                    LineColor = lineColor,
                    RenderMode = OscillatorRenderMode.Line,
                    LineThickness = 1.5
                },
                new OscillatorSeries { 
                    Name = "Signal", 
                    Values = macdData.SignalLine, 
                    LineColor = sigColor,
                    RenderMode = OscillatorRenderMode.Line,
                    LineThickness = 1.5
                }
            };

            // The histogram is passed only through this event and is not stored in
            // `_indicatorData`. The MACD and signal lines are stored under fixed keys, so a second
            // call overwrites them.
            MultiSeriesOscillatorAdded?.Invoke("MACD", $" ({fastPeriod},{slowPeriod},{signalPeriod})", series, null, true);
            InvalidateVisual();
        }

        public void AddStochastic(int kPeriod = 14, int dPeriod = 3, Color? kColor = null, Color? dColor = null)
        {
            if (Candles.Count < kPeriod) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "STOCH"))
                _indicatorConfigs.Add(("STOCH", kPeriod, dPeriod, 0, 0));
            IndicatorChanged?.Invoke();

            // Takes the full candle collection rather than closes. The high/low range the
            // stochastic needs is read there.
            var stochData = StochasticIndicator.Calculate(Candles, kPeriod, dPeriod);
            
            var kLineColor = kColor ?? Colors.Blue;
            var dLineColor = dColor ?? Colors.Orange;
            
            // Both keys carry only kPeriod, so a call with the same kPeriod but a different
            // dPeriod overwrites the earlier series.
            _indicatorData[$"STOCH_K_{kPeriod}"] = stochData.PercentK;
            _indicatorColors[$"STOCH_K_{kPeriod}"] = kLineColor;
            
            _indicatorData[$"STOCH_D_{kPeriod}"] = stochData.PercentD;
            _indicatorColors[$"STOCH_D_{kPeriod}"] = dLineColor;
            
            // Only %K is passed to OscillatorAdded. %D is kept only in the indicator dictionaries.
            OscillatorAdded?.Invoke($"Stochastic ({kPeriod},{dPeriod})", stochData.PercentK, kLineColor);
            InvalidateVisual();
        }

        public void AddCCI(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "CCI" && c.Period == period))
                _indicatorConfigs.Add(("CCI", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            // Works on full candles rather than closes only, and is stored under `CCI_{period}`
            // before being announced as an oscillator.
            var cci = CCIIndicator.Calculate(Candles, period);
            var oscillatorColor = color ?? Colors.Cyan;
            
            _indicatorData[$"CCI_{period}"] = cci;
            _indicatorColors[$"CCI_{period}"] = oscillatorColor;
            
            OscillatorAdded?.Invoke($"CCI ({period})", cci, oscillatorColor);
            InvalidateVisual();
        }

        public void AddATR(int period = 14, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "ATR" && c.Period == period))
                _indicatorConfigs.Add(("ATR", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            // Computed from full candles. Although ATR is a volatility measure, it is announced
            // through OscillatorAdded like the other pane indicators.
            var atr = ATRIndicator.Calculate(Candles, period);
            var oscillatorColor = color ?? Colors.Yellow;
            
            _indicatorData[$"ATR_{period}"] = atr;
            _indicatorColors[$"ATR_{period}"] = oscillatorColor;
            
            OscillatorAdded?.Invoke($"ATR ({period})", atr, oscillatorColor);
            InvalidateVisual();
        }

        /// <summary>
        /// Follows the SMA/EMA overlay pattern: the config is recorded by name and period, and the
        /// closes-based series is stored under `TEMA_{period}` without raising an oscillator event.
        /// </summary>
        public void AddTEMA(int period = 20, Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_indicatorConfigs.Any(c => c.Name == "TEMA" && c.Period == period))
                _indicatorConfigs.Add(("TEMA", period, 0, 0, 0));
            IndicatorChanged?.Invoke();

            var closes = Candles.Select(c => c.Close).ToArray();
            var tema = TEMAIndicator.Calculate(closes, period);
            
            _indicatorData[$"TEMA_{period}"] = tema;
            _indicatorColors[$"TEMA_{period}"] = color ?? Colors.Purple;
            InvalidateVisual();
        }
    }
}
