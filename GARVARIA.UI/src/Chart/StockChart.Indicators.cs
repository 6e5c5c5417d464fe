/*
 * Keeps the chart's indicator registry and builds indicator series from Candles. Each AddX method
 * computes its values, records a config tuple in _indicatorConfigs, and stores the series and
 * colour in _indicatorData and _indicatorColors under a key. The pane-based methods also raise
 * OscillatorAdded or MultiSeriesOscillatorAdded with a title. Repeated instances get a "#n"
 * ordinal in their titles and keys, taken from a config count on a normal add or from per-key
 * counters during a recalculation pass. RemoveOscillatorInstanceByPaneName maps a pane title back
 * to one config, and GetIndicatorSnapshot and ApplyIndicatorSnapshot export the configs with their
 * look and replay them through the same AddX calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Oscillators;

namespace GARVARIA.UI.Chart
{
    public partial class StockChart
    {
        #region UI indicator registry

        /// <summary>
        /// Returns false when the title is blank, no indicator name resolves from it, or no config
        /// with that name exists; returns true once one config has been removed.
        /// </summary>
        public bool RemoveOscillatorInstanceByPaneName(string paneName)
        {
            if (string.IsNullOrWhiteSpace(paneName))
                return false;

            string? configName = ResolveIndicatorNameForOscillatorPane(paneName);
            if (string.IsNullOrWhiteSpace(configName))
                return false;

            // The first number between "(" and ")" is used as the period. In titles like
            // "Stochastic (14,3)" the second number must match too. "MACD" has no brackets, so
            // its "#n" suffix picks the nth config of that name.
            int open = paneName.IndexOf('(');
            int close = paneName.IndexOf(')');
            // parsedPeriod 0 means no period was read and turns off the name-plus-period search;
            // parsedParam left at int.MinValue means Item3 is not compared. For "Stochastic
            // (14,3)" open is 11 and close is 16, so "14,3" gives period 14 and param 3, checked
            // against a STOCH config's kPeriod in Item2 and dPeriod in Item3.
            int parsedPeriod = 0;
            int parsedParam = int.MinValue;
            // close > open + 1 needs at least one character between the brackets, so "()" or a
            // missing ")" (close is then -1) leaves the defaults in place.
            if (open >= 0 && close > open + 1)
            {
                var parts = paneName.Substring(open + 1, close - open - 1).Split(',');
                // A failed parse sets parsedPeriod to 0, which acts as no period. A second number
                // that fails is put back to int.MinValue, because TryParse writes 0 on failure.
                int.TryParse(parts[0].Trim(), out parsedPeriod);
                if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out parsedParam))
                    parsedParam = int.MinValue;
            }
            int parsedOrdinal = 1;
            int hash = paneName.LastIndexOf('#');
            // The '#' must come after the ")", or may be anywhere when there is no ")", since
            // close is then -1. For "MACD #2" hash is 5 and the ordinal becomes 2; text after '#'
            // that is not a number resets it to 1.
            if (hash > close && !int.TryParse(paneName.Substring(hash + 1).Trim(), out parsedOrdinal))
                parsedOrdinal = 1;

            // A name-plus-period match is tried first. With no period, a "#n" suffix picks the
            // nth config of that name; failing both, the first config with the same name is
            // removed instead. With two RSI(14) entries, the first one in the list is removed even
            // if the "#2" pane was closed.
            int foundIndex = parsedPeriod > 0
                ? _indicatorConfigs.FindIndex(c => c.Item1 == configName && c.Item2 == parsedPeriod
                    && (parsedParam == int.MinValue || c.Item3 == parsedParam))
                : -1;
            if (foundIndex < 0 && parsedPeriod <= 0 && parsedOrdinal > 1)
            {
                int seen = 0;
                // seen is bumped only for configs whose name matches, because && stops before
                // ++seen otherwise. With configs MACD, RSI, MACD and ordinal 2, seen reaches 2 at
                // index 2.
                foundIndex = _indicatorConfigs.FindIndex(c => c.Item1 == configName && ++seen == parsedOrdinal);
            }
            if (foundIndex < 0)
                foundIndex = _indicatorConfigs.FindIndex(c => c.Item1 == configName);
            if (foundIndex < 0)
                return false;

            // Instance keys and "#n" titles depend on each config's position among configs of the
            // same kind. After one removal, every stored series, colour and generic pane name is
            // therefore dropped and the "ALL" notice is raised before RecalculateIndicators runs.
            _indicatorConfigs.RemoveAt(foundIndex);
            _indicatorData.Clear();
            _indicatorColors.Clear();
            _genericOscillatorPaneNames.Clear();
            OscillatorRemoved?.Invoke("ALL");
            RecalculateIndicators();
            IndicatorChanged?.Invoke();
            InvalidateVisual();

            return true;
        }

        /// <summary>
        /// Empties every registry this file keeps, configs and visuals included, and raises the
        /// "ALL" removal. Unlike pane removal, it does not call RecalculateIndicators.
        /// </summary>
        public void ClearIndicators()
        {
            _indicatorData.Clear();
            _indicatorColors.Clear();
            _indicatorConfigs.Clear();
            _genericIndicatorDisplayNames.Clear();
            _genericOscillatorPaneNames.Clear();
            _indicatorVisuals.Clear();
            OscillatorRemoved?.Invoke("ALL");
            IndicatorChanged?.Invoke();

            InvalidateVisual();
        }

        /// <summary>
        /// Sinopsis: Oscilatör paneli eklendi (STOCH, RSI, CCI, ATR vb.).
        /// </summary>
        public event Action<string, double[], Avalonia.Media.Color>? OscillatorAdded;
        /// <summary>
        /// In this file it is raised only with the argument "ALL".
        /// </summary>
        public event Action<string>? OscillatorRemoved;


        /// <summary>
        /// Sinopsis: İndikatör eklendi veya silindi.
        /// </summary>
        public event Action? IndicatorChanged;

        /// <summary>
        /// İndikatörün görünüm ayarlarını (renk, kalınlık, seviye, ölçek) saklar.
        /// </summary>
        public void SetIndicatorVisuals(IndicatorConfigSnapshot snap)
        {
            // Visuals are keyed by indicator name alone, so RSI(14) and RSI(21) share one entry
            // and the last call wins. A null or empty name is ignored.
            if (string.IsNullOrEmpty(snap.Name))
                return;

            _indicatorVisuals[snap.Name] = snap;
        }

        public void ClearIndicatorVisuals(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            _indicatorVisuals.Remove(name);
        }

        /// <summary>
        /// Aktif indikatör yapılandırmalarını görünüm ayarlarıyla birlikte snapshot listesi olarak döndürür.
        /// </summary>
        public IReadOnlyList<IndicatorConfigSnapshot> GetIndicatorSnapshot()
        {
            // Produces one snapshot per config, in list order. The five tuple fields go to the
            // constructor in order, so MACD keeps 0 in its period slot with its three periods
            // after it, which ApplyIndicatorSnapshot reads back from Param, Param2 and Param3.
            return _indicatorConfigs
                .Select(c =>
                {
                    var base_ = new IndicatorConfigSnapshot(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
                    if (IsGenericIndicatorName(c.Item1)
                        && _genericIndicatorDisplayNames.TryGetValue(c.Item1, out var gd))
                        base_ = base_ with { DisplayName = gd };
                    // Because visuals are stored per name, every config with this name receives
                    // the same colours, levels and scale.
                    if (_indicatorVisuals.TryGetValue(c.Item1, out var vis))
                        base_ = base_ with
                        {
                            MainColorHex = vis.MainColorHex,
                            SignalColorHex = vis.SignalColorHex,
                            LineThickness = vis.LineThickness,
                            IsMainDashed = vis.IsMainDashed,
                            IsSignalDashed = vis.IsSignalDashed,
                            Level1 = vis.Level1,
                            Level2 = vis.Level2,
                            ScaleManual = vis.ScaleManual,
                            ScaleMin = vis.ScaleMin,
                            ScaleMax = vis.ScaleMax,
                        };
                    return base_;
                })
                .ToList();
        }

        /// <summary>
        /// Sinopsis: Snapshot'taki preset'leri bu chart instance'ında
        /// sırayla AddX çağrıları ile yeniden kurar.
        /// </summary>
        public void ApplyIndicatorSnapshot(IReadOnlyList<IndicatorConfigSnapshot>? snapshot)
        {
            // A null snapshot leaves the chart as it is. An empty list clears all indicators and
            // oscillators and adds nothing.
            if (snapshot is null) return;
            ClearIndicators();
            ClearOscillators();
            _indicatorVisuals.Clear();

            // A visuals entry is written only for snapshots that differ from the default look: no
            // colours, no levels, automatic scale, thickness 1.5 and solid lines. When several
            // snapshots share a name, the last such entry stays.
            foreach (var snap in snapshot)
            {
                // Görünüm ayarları AddX çağrısından önce yerleştirilir.
                if (!string.IsNullOrEmpty(snap.MainColorHex) ||
                    !string.IsNullOrEmpty(snap.SignalColorHex) ||
                    snap.Level1.HasValue ||
                    snap.Level2.HasValue ||
                    snap.ScaleManual ||
                    snap.LineThickness != 1.5 ||
                    snap.IsMainDashed ||
                    snap.IsSignalDashed)
                    _indicatorVisuals[snap.Name] = snap;

                try
                {
                    // Several AddX methods here return before recording a config when Candles
                    // holds fewer bars than they need. Applying a snapshot before candles are
                    // loaded therefore drops those entries instead of keeping them.
                    switch (snap.Name)
                    {
                        // Period, Param and Param2 are doubles in the snapshot and are truncated
                        // to int for the periods. The deviations of BB and Envelopes and the
                        // ParabolicSAR steps take the raw doubles.
                        case "SMA":    AddSMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "EMA":    AddEMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "WMA":    AddWMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "DEMA":   AddDEMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "TEMA":   AddTEMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "TRIX":   AddTRIX((int)snap.Period); break;
                        case "AMA":    AddAMA((int)snap.Period, (int)snap.Param, (int)snap.Param2, VisualColor(snap.Name)); break;
                        case "VIDYA":  AddVIDYA((int)snap.Period, (int)snap.Param, VisualColor(snap.Name)); break;
                        case "FrAMA":  AddFrAMA((int)snap.Period, VisualColor(snap.Name)); break;
                        case "BB":     AddBollingerBands((int)snap.Period, snap.Param, VisualColor(snap.Name)); break;
                        case "Envelopes":  AddEnvelopes((int)snap.Period, snap.Param, VisualColor(snap.Name)); break;
                        case "Ichimoku":   AddIchimoku((int)snap.Period, (int)snap.Param, (int)snap.Param2); break;
                        case "ParabolicSAR": AddParabolicSAR(snap.Param, snap.Param2, VisualColor(snap.Name)); break;
                        case "RSI":    AddRSI((int)snap.Period); break;
                        // MACD and OsMA read fast, slow and signal from Param, Param2 and Param3,
                        // the order in which AddMACD writes them into the config.
                        case "MACD":   AddMACD((int)snap.Param, (int)snap.Param2, (int)snap.Param3); break;
                        case "OsMA":   AddOsMA((int)snap.Param, (int)snap.Param2, (int)snap.Param3); break;
                        // STOCH reads kPeriod from Period and dPeriod from Param, the two slots
                        // AddStochastic fills.
                        case "STOCH":  AddStochastic((int)snap.Period, (int)snap.Param); break;
                        case "CCI":    AddCCI((int)snap.Period); break;
                        case "ATR":    AddATR((int)snap.Period); break;
                        case "ADX":    AddADX((int)snap.Period); break;
                        case "Momentum": AddMomentum((int)snap.Period); break;
                        case "ROC":    AddPriceROC((int)snap.Period); break;
                        case "StdDev": AddStdDev((int)snap.Period); break;
                        case "WilliamsR": AddWilliamsR((int)snap.Period); break;
                        case "DeMarker": AddDeMarker((int)snap.Period); break;
                        case "MFI":    AddMFI((int)snap.Period); break;
                        case "OBV":    AddOBV(); break;
                        case "AD":     AddAccumulationDistribution(); break;
                        case "AO":     AddAwesomeOscillator(); break;
                        case "AC":     AddAcceleratorOscillator(); break;
                        case "ForceIndex": AddForceIndex((int)snap.Period); break;
                        case "Volume": AddVolume(VisualColor(snap.Name)); break;
                        case "GatorOscillator": AddGatorOscillator(); break;
                        case "Alligator": AddAlligator(); break;
                        case "Fractals": AddFractals(); break;
                        case "BearsPower": AddBearsPower((int)snap.Period); break;
                        case "BullsPower": AddBullsPower((int)snap.Period); break;
                        case "RVI":    AddRVI((int)snap.Period); break;
                        case "Chaikin": AddChaikinOscillator((int)snap.Period, (int)snap.Param); break;
                        case "Aroon":  AddAroon((int)snap.Period); break;
                        case "AroonOsc": AddAroonOscillator((int)snap.Period); break;
                        case "ChaikinVol": AddChaikinVolatility((int)snap.Period, (int)snap.Param); break;
                        case "WilliamsAD": AddWilliamsAccumulationDistribution(); break;
                        case "MarketFacilitationIndex": AddMarketFacilitationIndex(); break;
                        // Names that are neither listed nor generic fall through and are skipped
                        // without error. A generic name is rebuilt from its registered type, with
                        // null as the second argument.
                        default:
                            if (IsGenericIndicatorName(snap.Name))
                                AddRegisteredIndicator(GetGenericIndicatorType(snap.Name), null);
                            break;
                    }
                }
                catch (Exception)
                {
                    // tek bir preset bozuksa geri kalanları etkilenmesin.
                }
            }
        }

        public event Action<int, int, double, double>? ViewportChanged;
        #endregion

        // ================= INDICATORS =================

        /// <summary>
        /// Sinopsis: RSI hesaplanır, kaydedilir ve OscillatorAdded eventi ile bildirilir.
        /// </summary>
        /// <param name="period">Hesaplamanın periyodu.</param>
        /// <param name="color">Çizgi rengi; verilmezse Magenta.</param>
        public void AddRSI(int period = 14, Avalonia.Media.Color? color = null)
        {
            // Too few candles returns before any config is recorded, so the request is not kept
            // for a later recalculation.
            if (Candles.Count < period) return;

            // A recalculation pass replays existing configs, and this flag keeps it from appending
            // duplicates. IndicatorChanged is still raised on both paths.
            if (!_isRecalculatingIndicators)
                _indicatorConfigs.Add(("RSI", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = RSIIndicator.Calculate(closes, period);
            var resolved = color ?? Avalonia.Media.Colors.Magenta;
            var recalcKey = $"RSI|{period}";
            // The config was just appended, so the count includes it. The first RSI(14) gets
            // ordinal 1, title "RSI (14)" and key "RSI_14"; a second RSI(14) gets 2, "RSI (14) #2"
            // and "RSI_14_2". An RSI(21) is counted separately and stays at 1.
            var ord = NextOscillatorOrdinal(recalcKey, CountConfigs("RSI", period));
            var baseName = $"RSI ({period})";
            var secName = AppendOscillatorOrdinal(baseName, ord);
            var regKey = ord <= 1 ? $"RSI_{period}" : $"RSI_{period}_{ord}";
            _indicatorData[regKey] = values;
            _indicatorColors[regKey] = resolved;
            OscillatorAdded?.Invoke(secName, values, resolved);

            InvalidateVisual();
        }


        /// <summary>
        /// During recalculation, each recalcKey gets 1, 2, 3… in the order its instances are
        /// emitted, from _recalcOscillatorEmitCounters, which is not reset here. Otherwise the
        /// matching config count is used, raised to at least 1.
        /// </summary>
        int NextOscillatorOrdinal(string recalcKey, int matchingConfigCount)
        {
            if (_isRecalculatingIndicators)
            {
                var n = _recalcOscillatorEmitCounters.TryGetValue(recalcKey, out var v) ? v + 1 : 1;
                _recalcOscillatorEmitCounters[recalcKey] = n;
                return n;
            }

            return Math.Max(1, matchingConfigCount);
        }

        /// <summary>
        /// int.MinValue as the period means any period. CountConfigs("STOCH") counts every
        /// Stochastic, while CountConfigs("RSI", 14) counts only RSI configs with period 14.
        /// </summary>
        int CountConfigs(string name, int period = int.MinValue)
        {
            var n = 0;
            foreach (var c in _indicatorConfigs)
                if (c.Item1 == name && (period == int.MinValue || c.Item2 == period))
                    n++;
            return n;
        }

        /// <summary>
        /// An ordinal of 1 or below leaves the title bare; 3 turns "CCI (20)" into "CCI (20) #3".
        /// </summary>
        static string AppendOscillatorOrdinal(string baseName, int instanceOrdinal) =>
            instanceOrdinal > 1 ? $"{baseName} #{instanceOrdinal}" : baseName;

        public void AddMACD(int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9, Avalonia.Media.Color? macdColor = null, Avalonia.Media.Color? signalColor = null, Avalonia.Media.Color? histogramColor = null)
        {
            // Only slowPeriod is compared with the candle count.
            if (Candles.Count < slowPeriod) return;
            
            if (!_isRecalculatingIndicators)
                _indicatorConfigs.Add(("MACD", 0, fastPeriod, slowPeriod, signalPeriod));
            IndicatorChanged?.Invoke();
            var closes = Candles.Select(c => c.Close).ToArray();
            var macd = MACDIndicator.Calculate(closes, fastPeriod, slowPeriod, signalPeriod);
            
    var rMac = macdColor ?? Avalonia.Media.Colors.Red;
    var rSig = signalColor ?? Avalonia.Media.Color.Parse("#8C3A3A");
            var recalcKey = "MACD";
            // The count and recalcKey both cover every MACD config regardless of its periods.
            var ord = NextOscillatorOrdinal(recalcKey, CountConfigs("MACD"));
            var secName = AppendOscillatorOrdinal("MACD", ord);
            // Keys follow the same ordinal; the second MACD writes "MACD_2" and "MACD_Signal_2".
            var keyMac = ord <= 1 ? "MACD" : $"MACD_{ord}";
            var keySig = ord <= 1 ? "MACD_Signal" : $"MACD_Signal_{ord}";
            _indicatorData[keyMac] = macd.MACDLine;
            _indicatorColors[keyMac] = rMac;
            _indicatorData[keySig] = macd.SignalLine;
            _indicatorColors[keySig] = rSig;
            
            // The histogram is MACD minus signal, bar by bar, and NaN wherever either side is NaN.
            // MACD 0.50 and signal 0.30 give 0.20.
            var histogram = new double[macd.MACDLine.Length];
            for (int i = 0; i < histogram.Length; i++)
            {
                if (!double.IsNaN(macd.MACDLine[i]) && !double.IsNaN(macd.SignalLine[i]))
                    histogram[i] = macd.MACDLine[i] - macd.SignalLine[i];
                else
                    histogram[i] = double.NaN;
            }

            // Both histogram colours are the same grey value, so positive and negative bars share
            // one colour. LineThickness 0 is set on the bar series.
            var series = new System.Collections.Generic.List<OscillatorSeries>
            {
                new OscillatorSeries 
                { 
                    Name = "Histogram",
                    Values = histogram,
                    RenderMode = OscillatorRenderMode.Histogram,
                    HistogramPositiveColor = Avalonia.Media.Color.Parse("#5C636E"),
                    HistogramNegativeColor = Avalonia.Media.Color.Parse("#5C636E"),
                    LineThickness = 0
                },
                new OscillatorSeries 
                { 
                    Name = "MACD", 
                    Values = macd.MACDLine, 
                    LineColor = rMac,
                    RenderMode = OscillatorRenderMode.Line,
                    LineThickness = 1
                },
                new OscillatorSeries 
                { 
                    Name = "Signal", 
                    Values = macd.SignalLine, 
                    LineColor = rSig,
                    RenderMode = OscillatorRenderMode.Line,
                    LineThickness = 1
                }
            };

            // The title carries only the name and ordinal. The period text, such as " (12,26,9)",
            // travels as the separate second argument.
            MultiSeriesOscillatorAdded?.Invoke(secName, $" ({fastPeriod},{slowPeriod},{signalPeriod})", series, null, true);

            InvalidateVisual();
        }

        /// <summary>
        /// Sinopsis: Stochastic (%K/%D) hesaplanır, kaydedilir ve OscillatorAdded eventi ile bildirilir.
        /// </summary>
        public void AddStochastic(int kPeriod = 14, int dPeriod = 3, Avalonia.Media.Color? kColor = null, Avalonia.Media.Color? dColor = null)
        {
            // Only kPeriod is checked against the candle count. dPeriod goes to the config's
            // Item3, which removal compares with the second number in the pane title.
            if (Candles.Count < kPeriod) return;
            
            if (!_isRecalculatingIndicators)
                _indicatorConfigs.Add(("STOCH", kPeriod, dPeriod, 0, 0));
            IndicatorChanged?.Invoke();
            var stoch = StochasticIndicator.Calculate(Candles, kPeriod, dPeriod);
            
            var rk = kColor ?? Avalonia.Media.Colors.Blue;
            var rd = dColor ?? Avalonia.Media.Colors.Orange;
            var recalcKey = "STOCH";
            // Counted by name only, so adding Stochastic (14,3) and then Stochastic (5,3) gives
            // the titles "Stochastic (14,3)" and "Stochastic (5,3) #2". The second pane is then
            // found again by period 5 and param 3.
            var ord = NextOscillatorOrdinal(recalcKey, CountConfigs("STOCH"));
            // %K and %D are sent together, one pane with both lines.
            var secName = AppendOscillatorOrdinal($"Stochastic ({kPeriod},{dPeriod})", ord);
            // Keys include kPeriod but not dPeriod, and the ordinal is appended after the first
            // instance, as in "STOCH_K_14_2".
            var kk = ord <= 1 ? $"STOCH_K_{kPeriod}" : $"STOCH_K_{kPeriod}_{ord}";
            var dk = ord <= 1 ? $"STOCH_D_{kPeriod}" : $"STOCH_D_{kPeriod}_{ord}";
            _indicatorData[kk] = stoch.PercentK;
            _indicatorColors[kk] = rk;
            _indicatorData[dk] = stoch.PercentD;
            _indicatorColors[dk] = rd;

            MultiSeriesOscillatorAdded?.Invoke(secName, string.Empty, new System.Collections.Generic.List<OscillatorSeries>
            {
                new OscillatorSeries { Name = "%K", Values = stoch.PercentK, LineColor = rk, RenderMode = OscillatorRenderMode.Line, LineThickness = 1 },
                new OscillatorSeries { Name = "%D", Values = stoch.PercentD, LineColor = rd, RenderMode = OscillatorRenderMode.Line, LineThickness = 1 }
            }, null, false);

            InvalidateVisual();
        }

        /// <summary>
        /// Sinopsis: CCI hesaplanır, kaydedilir ve OscillatorAdded eventi ile bildirilir.
        /// </summary>
        public void AddCCI(int period = 20, Avalonia.Media.Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_isRecalculatingIndicators)
                _indicatorConfigs.Add(("CCI", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = CCIIndicator.Calculate(Candles, period);
            var resolved = color ?? Avalonia.Media.Colors.Cyan;
            var recalcKey = $"CCI|{period}";
            // Only CCI configs with the same period are counted, so CCI(20) and CCI(14) each keep
            // a bare title and key.
            var ord = NextOscillatorOrdinal(recalcKey, CountConfigs("CCI", period));
            var secName = AppendOscillatorOrdinal($"CCI ({period})", ord);
            var reg = ord <= 1 ? $"CCI_{period}" : $"CCI_{period}_{ord}";
            _indicatorData[reg] = values;
            _indicatorColors[reg] = resolved;

            OscillatorAdded?.Invoke(secName, values, resolved);

            InvalidateVisual();
        }

        /// <summary>
        /// Sinopsis: ATR hesaplanır, kaydedilir ve OscillatorAdded eventi ile bildirilir.
        /// </summary>
        public void AddATR(int period = 14, Avalonia.Media.Color? color = null)
        {
            if (Candles.Count < period) return;
            
            if (!_isRecalculatingIndicators)
                _indicatorConfigs.Add(("ATR", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var values = ATRIndicator.Calculate(Candles, period);
            var resolved = color ?? Avalonia.Media.Colors.Yellow;
            var recalcKey = $"ATR|{period}";
            // Uses the same per-period ordinal scheme as RSI and CCI: key "ATR_14", then
            // "ATR_14_2" for a second ATR(14), yellow unless a colour is given.
            var ord = NextOscillatorOrdinal(recalcKey, CountConfigs("ATR", period));
            var secName = AppendOscillatorOrdinal($"ATR ({period})", ord);
            var reg = ord <= 1 ? $"ATR_{period}" : $"ATR_{period}_{ord}";
            _indicatorData[reg] = values;
            _indicatorColors[reg] = resolved;

            OscillatorAdded?.Invoke(secName, values, resolved);

            InvalidateVisual();
        }

        /// <summary>
        /// TEMA (Triple Exponential MA) - moving average with reduced lag.
        /// </summary>
        public void AddTEMA(int period = 20, Avalonia.Media.Color? color = null)
        {
            if (Candles.Count < period) return;
            // Unlike the oscillators above, the config is added only if no TEMA with this period
            // exists, whether or not a recalculation is running. A second TEMA(20) shares the
            // single config and the "TEMA_20" key, and overwrites its series and colour.
            if (!_indicatorConfigs.Any(c => c.Item1 == "TEMA" && c.Item2 == period))
                _indicatorConfigs.Add(("TEMA", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var closes = Candles.Select(c => c.Close).ToArray();
            var tema = TEMAIndicator.Calculate(closes, period);
            // No pane event is raised; the series is kept only in _indicatorData and
            // _indicatorColors.
            _indicatorData[$"TEMA_{period}"] = tema;
            _indicatorColors[$"TEMA_{period}"] = color ?? Avalonia.Media.Colors.Purple;

            InvalidateVisual();
        }

        /// <summary>
        /// TRIX - 1-day Rate-of-Change of TEMA. Oscillates around zero.
        /// </summary>
        public void AddTRIX(int period = 14, Avalonia.Media.Color? color = null)
        {
            // Needs three times the period in candles, 42 for period 14; with fewer, it returns
            // with nothing recorded. Configs are de-duplicated per period, as for TEMA.
            if (Candles.Count < period * 3) return;
            if (!_indicatorConfigs.Any(c => c.Item1 == "TRIX" && c.Item2 == period))
                _indicatorConfigs.Add(("TRIX", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var closes = Candles.Select(c => c.Close).ToArray();
            var trix = TRIXIndicator.Calculate(closes, period);
            var resolved = color ?? Avalonia.Media.Colors.Green;
            _indicatorData[$"TRIX_{period}"] = trix;
            _indicatorColors[$"TRIX_{period}"] = resolved;
            // No ordinal is added here, so the pane title is "TRIX (n)" and a repeated period
            // reuses both key and title.
            OscillatorAdded?.Invoke($"TRIX ({period})", trix, resolved);

            InvalidateVisual();
        }

        /// <summary>
        /// Average Directional Index (Wilder) with +DI/-DI.
        /// </summary>
        public void AddADX(int period = 14, Avalonia.Media.Color? adxColor = null, Avalonia.Media.Color? plusColor = null, Avalonia.Media.Color? minusColor = null)
        {
            // Needs period + 1 candles, 15 for the default 14. The same de-duplication as TEMA
            // applies: one config and one set of keys per period.
            if (Candles.Count < period + 1) return;
            if (!_indicatorConfigs.Any(c => c.Item1 == "ADX" && c.Item2 == period))
                _indicatorConfigs.Add(("ADX", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var adxResult = AvgDirIndexIndicator.Calculate(Candles, period);
            var resolvedAdx = adxColor ?? Avalonia.Media.Colors.White;
            var resolvedPlus = plusColor ?? Avalonia.Media.Colors.Green;
            var resolvedMinus = minusColor ?? Avalonia.Media.Colors.Red;

            // The ADX, +DI and -DI lines are stored and sent together, one pane with all three.
            _indicatorData[$"ADX_{period}"] = adxResult.ADX;
            _indicatorColors[$"ADX_{period}"] = resolvedAdx;
            _indicatorData[$"ADX_Plus_{period}"] = adxResult.PlusDI;
            _indicatorColors[$"ADX_Plus_{period}"] = resolvedPlus;
            _indicatorData[$"ADX_Minus_{period}"] = adxResult.MinusDI;
            _indicatorColors[$"ADX_Minus_{period}"] = resolvedMinus;
            // The title has no ordinal, so each period gives a single "ADX (n)" title carrying the
            // ADX, +DI and -DI lines.
            MultiSeriesOscillatorAdded?.Invoke($"ADX ({period})", string.Empty, new System.Collections.Generic.List<OscillatorSeries>
            {
                new OscillatorSeries { Name = "ADX", Values = adxResult.ADX, LineColor = resolvedAdx, RenderMode = OscillatorRenderMode.Line, LineThickness = 1 },
                new OscillatorSeries { Name = "+DI", Values = adxResult.PlusDI, LineColor = resolvedPlus, RenderMode = OscillatorRenderMode.Line, LineThickness = 1 },
                new OscillatorSeries { Name = "-DI", Values = adxResult.MinusDI, LineColor = resolvedMinus, RenderMode = OscillatorRenderMode.Line, LineThickness = 1 }
            }, null, false);

            InvalidateVisual();
        }

        /// <summary>
        /// DEMA (Double Exponential MA) - moving average with less lag than EMA.
        /// </summary>
        public void AddDEMA(int period = 20, Avalonia.Media.Color? color = null)
        {
            // Follows the TEMA pattern: one config per period, key "DEMA_20" for the default,
            // orange unless a colour is given, and no pane event.
            if (Candles.Count < period) return;
            if (!_indicatorConfigs.Any(c => c.Item1 == "DEMA" && c.Item2 == period))
                _indicatorConfigs.Add(("DEMA", period, 0, 0, 0));
            IndicatorChanged?.Invoke();
            var closes = Candles.Select(c => c.Close).ToArray();
            var dema = DEMAIndicator.Calculate(closes, period);
            _indicatorData[$"DEMA_{period}"] = dema;
            _indicatorColors[$"DEMA_{period}"] = color ?? Avalonia.Media.Colors.Orange;

            InvalidateVisual();
        }
    }
}
