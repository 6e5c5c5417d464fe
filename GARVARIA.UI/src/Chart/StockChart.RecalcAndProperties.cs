/*
 * Keeps the chart's indicator series in step with its candles, declares its bindable styled
 * properties and finds drawings under a chart point. Each Recalculate method reads the current
 * Candles, leaves at once when there are too few of them, and otherwise asks an indicator
 * calculator for its series. The result goes into _indicatorData and its colour into
 * _indicatorColors, both under the same string key, so the two dictionaries stay paired for the
 * code that reads them. RemoveOscillator and ClearOscillators take entries back out of these
 * dictionaries and raise OscillatorRemoved. HitTestDrawing and its context-menu variant turn chart
 * coordinates into a screen point and search the DrawingManager's list from its end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart
{
    /// <summary>
    /// An interactive stock market chart control built with Avalonia UI.
    /// </summary>
    public partial class StockChart : Control
    {
        #region Indicator Calculation Methods

        /// <summary>
        /// Fixed key "OsMA", so each call replaces the one OsMA series. When the early return
        /// fires, an earlier series under that key is left unchanged.
        /// </summary>
        private void RecalculateOsMA(int fastPeriod, int slowPeriod, int signalPeriod)
        {
            if (Candles.Count < slowPeriod) return;
            // Takes a fresh array snapshot of the closes on each call, so the calculator never
            // sees the observable collection itself.
            var closes = Candles.Select(c => c.Close).ToArray();
            var osma = Indicators.OsMAIndicator.Calculate(closes, fastPeriod, slowPeriod, signalPeriod);
            _indicatorData["OsMA"] = osma;
            _indicatorColors["OsMA"] = Colors.Purple;
        }

        /// <summary>
        /// Writes four lines under fixed "Ichimoku_" keys. The guard checks only senkouBPeriod, so
        /// tenkanPeriod and kijunPeriod are not checked against the candle count here.
        /// </summary>
        private void RecalculateIchimoku(int tenkanPeriod, int kijunPeriod, int senkouBPeriod)
        {
            if (Candles.Count < senkouBPeriod) return;
            var result = Indicators.IchimokuIndicator.Calculate(Candles, tenkanPeriod, kijunPeriod, senkouBPeriod);

            _indicatorData["Ichimoku_Tenkan"] = result.TenkanSen;
            _indicatorData["Ichimoku_Kijun"] = result.KijunSen;
            _indicatorData["Ichimoku_SenkouA"] = result.SenkouSpanA;
            _indicatorData["Ichimoku_SenkouB"] = result.SenkouSpanB;

            // Tenkan and SenkouB both get Red, so only their key names tell them apart in the
            // colour map.
            _indicatorColors["Ichimoku_Tenkan"] = Colors.Red;
            _indicatorColors["Ichimoku_Kijun"] = Colors.Blue;
            _indicatorColors["Ichimoku_SenkouA"] = Colors.Green;
            _indicatorColors["Ichimoku_SenkouB"] = Colors.Red;
        }

        /// <summary>
        /// Needs at least two candles whatever the acceleration values are. Only each point's Value
        /// is kept, so the series is stored as a plain array like the other indicators.
        /// </summary>
        private void RecalculateParabolicSAR(double accelerationStart, double accelerationMax)
        {
            if (Candles.Count < 2) return;
            var sarPoints = Indicators.ParabolicSARIndicator.Calculate(Candles, accelerationStart, accelerationMax);
            var values = sarPoints.Select(p => p.Value).ToArray();
            _indicatorData["ParabolicSAR"] = values;
            _indicatorColors["ParabolicSAR"] = Colors.Green;
        }

        private void RecalculateVIDYA(int period, int fastEmaPeriod)
        {
            // The guard needs period + fastEmaPeriod - 1 candles. With period 9 and fastEmaPeriod
            // 12 that is 9 + 12 - 1 = 20 candles, so 19 candles returns with nothing stored.
            if (Candles.Count < period + fastEmaPeriod - 1) return;
            var vidya = CalculateVidya(period, fastEmaPeriod);
            _indicatorData["VIDYA"] = vidya;
            _indicatorColors["VIDYA"] = Colors.Cyan;
        }

        /// <summary>
        /// The guard checks only period. fastPeriod and slowPeriod are passed on to
        /// CalculateAdaptiveMovingAverage without any check here.
        /// </summary>
        private void RecalculateAMA(int period, int fastPeriod, int slowPeriod)
        {
            if (Candles.Count < period) return;
            var ama = CalculateAdaptiveMovingAverage(period, fastPeriod, slowPeriod);
            _indicatorData["AMA"] = ama;
            _indicatorColors["AMA"] = Colors.Red;
        }

        /// <summary>
        /// The three lines are fixed: CalculateSmmaMedian gets (13, 8), (8, 5) and (5, 3). The
        /// guard tests only 13, the largest first argument, which also covers the other two lines.
        /// </summary>
        private void RecalculateAlligator()
        {
            if (Candles.Count < 13) return; // Minimum for Jaw period

            var jaw = CalculateSmmaMedian(13, 8);
            var teeth = CalculateSmmaMedian(8, 5);
            var lips = CalculateSmmaMedian(5, 3);

            _indicatorData["Alligator_Jaw"] = jaw;
            _indicatorData["Alligator_Teeth"] = teeth;
            _indicatorData["Alligator_Lips"] = lips;

            _indicatorColors["Alligator_Jaw"] = Colors.DodgerBlue;
            _indicatorColors["Alligator_Teeth"] = Colors.Red;
            _indicatorColors["Alligator_Lips"] = Colors.LimeGreen;
        }

        /// <summary>
        /// Volume has no period, so a single candle is enough to produce a series.
        /// </summary>
        private void RecalculateVolume()
        {
            if (Candles.Count == 0) return;
            var volumes = CalculateVolumeValues();
            _indicatorData["Volume"] = volumes;
            _indicatorColors["Volume"] = Colors.DodgerBlue;
        }

        /// <summary>
        /// Runs on any non-empty candle set and stores the result under one fixed key.
        /// </summary>
        private void RecalculateMarketFacilitationIndex()
        {
            if (Candles.Count == 0) return;
            var mfi = CalculateMarketFacilitationIndexValues();
            _indicatorData["MarketFacilitationIndex"] = mfi;
            _indicatorColors["MarketFacilitationIndex"] = Colors.LimeGreen;
        }

        /// <summary>
        /// The key includes the period, so SMA(20) is stored as "SMA_20". A later SMA(50) adds
        /// "SMA_50" beside it rather than replacing it, and both get Orange.
        /// </summary>
        private void RecalculateSMA(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.MovingAverageIndicators.SMA(closes, period);
            _indicatorData[$"SMA_{period}"] = values;
            _indicatorColors[$"SMA_{period}"] = Colors.Orange;
        }

        /// <summary>
        /// Keyed as "EMA_{period}", so several EMA periods can be stored at once. They all share
        /// Cyan.
        /// </summary>
        private void RecalculateEMA(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.MovingAverageIndicators.EMA(closes, period);
            _indicatorData[$"EMA_{period}"] = values;
            _indicatorColors[$"EMA_{period}"] = Colors.Cyan;
        }

        /// <summary>
        /// The three bands use fixed "BB_" keys, so a second call with another period or stdDev
        /// overwrites the first set. The upper and lower bands share LightBlue.
        /// </summary>
        private void RecalculateBollingerBands(int period, double stdDev)
        {
            if (Candles.Count < period) return;
            var closeArr = Candles.Select(c => c.Close).ToArray();
            var bb = Indicators.BollingerBandsIndicator.Calculate(closeArr, period, stdDev);

            _indicatorData["BB_Upper"] = bb.Upper;
            _indicatorData["BB_Middle"] = bb.Middle;
            _indicatorData["BB_Lower"] = bb.Lower;

            _indicatorColors["BB_Upper"] = Colors.LightBlue;
            _indicatorColors["BB_Middle"] = Colors.White;
            _indicatorColors["BB_Lower"] = Colors.LightBlue;
        }

        /// <summary>
        /// Stored under "RSI_{period}". ClearOscillators later removes it by its "RSI" prefix.
        /// </summary>
        private void RecalculateRSI(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.RSIIndicator.Calculate(closes, period);
            _indicatorData[$"RSI_{period}"] = values;
            _indicatorColors[$"RSI_{period}"] = Colors.Magenta;
        }

        /// <summary>
        /// Only two keys are written, "MACD" for the MACD line and "MACD_Signal" for the signal
        /// line. The guard needs slowPeriod candles.
        /// </summary>
        private void RecalculateMACD(int fastPeriod, int slowPeriod, int signalPeriod)
        {
            if (Candles.Count < slowPeriod) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var macdData = Indicators.MACDIndicator.Calculate(closes, fastPeriod, slowPeriod, signalPeriod);

            _indicatorData["MACD"] = macdData.MACDLine;
            _indicatorColors["MACD"] = Colors.Blue;

            _indicatorData["MACD_Signal"] = macdData.SignalLine;
            _indicatorColors["MACD_Signal"] = Colors.Orange;
        }

        /// <summary>
        /// Both lines are keyed by kPeriod only. Calls with (14, 3) and then (14, 5) both write
        /// "STOCH_K_14" and "STOCH_D_14", so the second call overwrites the first.
        /// </summary>
        private void RecalculateStochastic(int kPeriod, int dPeriod)
        {
            if (Candles.Count < kPeriod) return;
            var stochData = Indicators.StochasticIndicator.Calculate(Candles, kPeriod, dPeriod);

            _indicatorData[$"STOCH_K_{kPeriod}"] = stochData.PercentK;
            _indicatorColors[$"STOCH_K_{kPeriod}"] = Colors.Blue;

            _indicatorData[$"STOCH_D_{kPeriod}"] = stochData.PercentD;
            _indicatorColors[$"STOCH_D_{kPeriod}"] = Colors.Orange;
        }

        /// <summary>
        /// Keyed as "TEMA_{period}". The guard needs period candles, the same as the simple moving
        /// averages.
        /// </summary>
        private void RecalculateTEMA(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.TEMAIndicator.Calculate(closes, period);
            _indicatorData[$"TEMA_{period}"] = values;
            _indicatorColors[$"TEMA_{period}"] = Colors.Yellow;
        }

        /// <summary>
        /// Keyed as "DEMA_{period}" and coloured Cyan, the same colour as EMA and VIDYA.
        /// </summary>
        private void RecalculateDEMA(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.DEMAIndicator.Calculate(closes, period);
            _indicatorData[$"DEMA_{period}"] = values;
            _indicatorColors[$"DEMA_{period}"] = Colors.Cyan;
        }

        /// <summary>
        /// Keyed as "WMA_{period}", so different periods are stored side by side.
        /// </summary>
        private void RecalculateWMA(int period)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.MovingAverageIndicators.WMA(closes, period);
            _indicatorData[$"WMA_{period}"] = values;
            _indicatorColors[$"WMA_{period}"] = Colors.LightGreen;
        }

        /// <summary>
        /// Fixed "Envelopes_" keys, so only one envelope set exists at a time. It uses the same
        /// colour scheme as the Bollinger Bands.
        /// </summary>
        private void RecalculateEnvelopes(int period, double deviation)
        {
            if (Candles.Count < period) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var env = Indicators.EnvelopesIndicator.Calculate(closes, period, deviation);

            _indicatorData["Envelopes_Upper"] = env.Upper;
            _indicatorData["Envelopes_Middle"] = env.Middle;
            _indicatorData["Envelopes_Lower"] = env.Lower;

            _indicatorColors["Envelopes_Upper"] = Colors.LightBlue;
            _indicatorColors["Envelopes_Middle"] = Colors.White;
            _indicatorColors["Envelopes_Lower"] = Colors.LightBlue;
        }

        /// <summary>
        /// CCI gets the whole candle collection rather than closes only. It is keyed as
        /// "CCI_{period}".
        /// </summary>
        private void RecalculateCCI(int period)
        {
            if (Candles.Count < period) return;
            var values = Indicators.CCIIndicator.Calculate(Candles, period);
            _indicatorData[$"CCI_{period}"] = values;
            _indicatorColors[$"CCI_{period}"] = Colors.Cyan;
        }

        /// <summary>
        /// Needs one candle more than the period. A 14-period ATR needs at least 15 candles.
        /// </summary>
        private void RecalculateATR(int period)
        {
            if (Candles.Count < period + 1) return;
            var values = Indicators.ATRIndicator.Calculate(Candles, period);
            _indicatorData[$"ATR_{period}"] = values;
            _indicatorColors[$"ATR_{period}"] = Colors.Orange;
        }

        /// <summary>
        /// Needs three times the period. TRIX(15) needs at least 45 candles, so 44 stores nothing.
        /// </summary>
        private void RecalculateTRIX(int period)
        {
            if (Candles.Count < period * 3) return;
            var closes = Candles.Select(c => c.Close).ToArray();
            var values = Indicators.TRIXIndicator.Calculate(closes, period);
            _indicatorData[$"TRIX_{period}"] = values;
            _indicatorColors[$"TRIX_{period}"] = Colors.Magenta;
        }

        /// <summary>
        /// Needs period + 1 candles and writes three keys per period: "ADX_{period}",
        /// "PlusDI_{period}" and "MinusDI_{period}".
        /// </summary>
        private void RecalculateADX(int period)
        {
            if (Candles.Count < period + 1) return;
            var adxData = Indicators.AvgDirIndexIndicator.Calculate(Candles, period);

            _indicatorData[$"ADX_{period}"] = adxData.ADX;
            _indicatorColors[$"ADX_{period}"] = Colors.Black;

            _indicatorData[$"PlusDI_{period}"] = adxData.PlusDI;
            _indicatorColors[$"PlusDI_{period}"] = Colors.Green;

            _indicatorData[$"MinusDI_{period}"] = adxData.MinusDI;
            _indicatorColors[$"MinusDI_{period}"] = Colors.Red;
        }

        /// <summary>
        /// Passes the full candles to the calculator and stores the result as "FrAMA_{period}".
        /// </summary>
        private void RecalculateFrAMA(int period)
        {
            if (Candles.Count < period) return;
            var values = Indicators.FramaIndicator.Calculate(Candles, period);
            _indicatorData[$"FrAMA_{period}"] = values;
            _indicatorColors[$"FrAMA_{period}"] = Colors.Blue;
        }

        /// <summary>
        /// Programmatically removes an oscillator indicator pane.
        /// </summary>
        public void RemoveOscillator(string name)
        {
            // When the name resolves to an indicator key, removal goes through RemoveIndicator and
            // this method returns. It then does not raise OscillatorRemoved or call
            // InvalidateVisual itself.
            var resolved = ResolveIndicatorNameForOscillatorPane(name);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                RemoveIndicator(resolved);
                return;
            }

            // Reached only when the name did not resolve. Subscribers get the name exactly as it
            // was passed in, then the control is redrawn.
            OscillatorRemoved?.Invoke(name);
            InvalidateVisual();
        }

        /// <summary>
        /// Removes all oscillator-style indicators (RSI, MACD, AC).
        /// </summary>
        public void ClearOscillators()
        {
            // The keys are copied into a list first, because removing entries from a Dictionary
            // while enumerating its Keys would throw. The prefix match removes "RSI_14", "MACD"
            // and "MACD_Signal", and any key beginning with "AC". Keys such as "STOCH_K_14",
            // "CCI_20" or "OsMA" do not match and are kept.
            var keysToRemove = _indicatorData.Keys
                .Where(k => k.StartsWith("RSI") || k.StartsWith("MACD") || k.StartsWith("AC"))
                .ToList();

            foreach (var key in keysToRemove)
            {
                // Each data entry and its colour entry are removed together, which keeps the two
                // dictionaries paired.
                _indicatorData.Remove(key);
                _indicatorColors.Remove(key);
            }

            // Subscribers get the single name "ALL" rather than one event for each removed key.
            OscillatorRemoved?.Invoke("ALL");

            // The generic oscillator pane names are cleared as well, so no pane name outlives the
            // cleared series.
            _genericOscillatorPaneNames.Clear();
            InvalidateVisual();
        }

        #endregion Indicator Calculation Methods

        #region Dependency Properties

        /// <summary>
        /// These styled properties are registered on StockChart with their defaults.
        /// IsWaitingUpdate and IsNoAccess start false, while ShowXAxis and ShowGrid start true.
        /// </summary>
        public static readonly StyledProperty<bool> IsWaitingUpdateProperty =
            AvaloniaProperty.Register<StockChart, bool>(nameof(IsWaitingUpdate), false);

        public static readonly StyledProperty<bool> IsNoAccessProperty =
            AvaloniaProperty.Register<StockChart, bool>(nameof(IsNoAccess), false);

        public static readonly StyledProperty<bool> ShowXAxisProperty =
            AvaloniaProperty.Register<StockChart, bool>(nameof(ShowXAxis), true);

        public static readonly StyledProperty<bool> ShowGridProperty =
            AvaloniaProperty.Register<StockChart, bool>(nameof(ShowGrid), true);

        /// <summary>
        /// Gets or sets whether the chart is waiting for data to load or reconnect.
        /// </summary>
        public bool IsWaitingUpdate
        {
            get => GetValue(IsWaitingUpdateProperty);
            set => SetValue(IsWaitingUpdateProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the user has no access / connection terminated by server.
        /// </summary>
        public bool IsNoAccess
        {
            get => GetValue(IsNoAccessProperty);
            set => SetValue(IsNoAccessProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the X Axis (time axis) is visible at the bottom of the chart.
        /// </summary>
        public bool ShowXAxis
        {
            get => GetValue(ShowXAxisProperty);
            set => SetValue(ShowXAxisProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the grid is visible on the chart.
        /// </summary>
        public bool ShowGrid
        {
            get => GetValue(ShowGridProperty);
            set => SetValue(ShowGridProperty, value);
        }

        /// <summary>
        /// No default is given, so Candles is null until a collection is assigned.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<Candle>?> CandlesProperty =
            AvaloniaProperty.Register<StockChart, ObservableCollection<Candle>?>(nameof(Candles));

        /// <summary>
        /// Gets or sets the collection of OHLCV candles.
        /// </summary>
        public ObservableCollection<Candle>? Candles
        {
            get => GetValue(CandlesProperty);
            set => SetValue(CandlesProperty, value);
        }

        /// <summary>
        /// The theme starts as ChartTheme.Classic until a value is set.
        /// </summary>
        public static readonly StyledProperty<ChartTheme> ChartThemeProperty =
            AvaloniaProperty.Register<StockChart, ChartTheme>(nameof(ChartTheme), ChartTheme.Classic);

        /// <summary>
        /// Gets or sets the chart color theme.
        /// </summary>
        public ChartTheme ChartTheme
        {
            get => GetValue(ChartThemeProperty);
            set => SetValue(ChartThemeProperty, value);
        }

        public static readonly StyledProperty<string?> SymbolProperty =
            AvaloniaProperty.Register<StockChart, string?>(nameof(Symbol));

        /// <summary>
        /// Gets or sets the symbol currency.
        /// </summary>
        public string? Symbol
        {
            get => GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        /// <summary>
        /// PriceStyle defaults to Standard, and SeriesTypeProperty below defaults to Candle.
        /// </summary>
        public static readonly StyledProperty<PriceStyle> PriceStyleProperty =
            AvaloniaProperty.Register<StockChart, PriceStyle>(nameof(PriceStyle), PriceStyle.Standard);

        /// <summary>
        /// Gets or sets the primary price style.
        /// </summary>
        public PriceStyle PriceStyle
        {
            get => GetValue(PriceStyleProperty);
            set => SetValue(PriceStyleProperty, value);
        }

        public static readonly StyledProperty<SeriesType> SeriesTypeProperty =
            AvaloniaProperty.Register<StockChart, SeriesType>(nameof(SeriesType), SeriesType.Candle);

        /// <summary>
        /// Gets or sets the chart time interval type (Time/Stable/Tick).
        /// </summary>
        public SeriesType SeriesType
        {
            get => GetValue(SeriesTypeProperty);
            set => SetValue(SeriesTypeProperty, value);
        }

        public static readonly StyledProperty<string?> OhlcInfoTextProperty =
            AvaloniaProperty.Register<StockChart, string?>(nameof(OhlcInfoText));

        /// <summary>
        /// Gets or sets the header text (time, OHLC info, etc.) displayed at the top of the chart.
        /// </summary>
        public string? OhlcInfoText
        {
            get => GetValue(OhlcInfoTextProperty);
            set => SetValue(OhlcInfoTextProperty, value);
        }

        /// <summary>
        /// The default interval string is "1h".
        /// </summary>
        public static readonly StyledProperty<string> IntervalProperty =
            AvaloniaProperty.Register<StockChart, string>(nameof(Interval), "1h");

        /// <summary>
        /// Gets or sets the aggregation interval (e.g., "1m", "5m", "15m", "30m", "1H", "4H", "1D").
        /// </summary>
        public string Interval
        {
            get => GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        /// <summary>
        /// AskPrice starts at 0.0 until a value is set.
        /// </summary>
        public static readonly StyledProperty<double> AskPriceProperty =
            AvaloniaProperty.Register<StockChart, double>(nameof(AskPrice), 0.0);

        /// <summary>
        /// Gets or sets the Ask price.
        /// </summary>
        public double AskPrice
        {
            get => GetValue(AskPriceProperty);
            set => SetValue(AskPriceProperty, value);
        }

        /// <summary>
        /// PriceDigits defaults to 5 decimal digits.
        /// </summary>
        public static readonly StyledProperty<int> PriceDigitsProperty =
            AvaloniaProperty.Register<StockChart, int>(nameof(PriceDigits), 5);

        /// <summary>
        /// Gets or sets the number of decimal digits to display on the price axis.
        /// </summary>
        public int PriceDigits
        {
            get => GetValue(PriceDigitsProperty);
            set => SetValue(PriceDigitsProperty, value);
        }

        #endregion Dependency Properties

        #region Drawing Engine

        /// <summary>
        /// One DrawingManager is created with the chart. The property below is read-only, so
        /// callers can use it but cannot swap it for another instance.
        /// </summary>
        private readonly DrawingManager _drawingManager = new();
        public DrawingManager DrawingManager => _drawingManager;

        #endregion Drawing Engine

        #region Broker Position Line Events

        /// <summary>
        /// Raised when a broker position/stop/limit price line drag is completed.
        /// </summary>
        public event EventHandler<PositionLineDragCompletedEventArgs>? PositionLineDragCompleted;

        /// <summary>
        /// Raised when a broker position drawing is right-clicked (context menu).
        /// </summary>
        public event EventHandler<PositionLineRightClickedEventArgs>? PositionLineRightClicked;

        /// <summary>
        /// Raised when a position line is double-clicked (opens Modify/Close details dialog).
        /// </summary>
        public event EventHandler<PositionLineDoubleClickedEventArgs>? PositionLineDoubleClicked;

        /// <summary>
        /// Raised when an alert line drag is completed.
        /// </summary>
        public event Action<ulong, double>? AlertLineDragCompleted;

        /// <summary>
        /// Raised when a drawing object is right-clicked.
        /// Allows host to show context menu for the drawing.
        /// </summary>
        public event EventHandler<DrawingRightClickedEventArgs>? DrawingRightClicked;

        /// <summary>
        /// Hit testing for drawing objects - used for context menu.
        /// </summary>
        /// <param name="chartX">Time in terms of candle index.</param>
        /// <param name="chartY">Price.</param>
        /// <param name="chartWidth">Width excluding price axis.</param>
        /// <param name="chartHeight">Height excluding time axis.</param>
        internal DrawingObject? HitTestDrawing(double chartX, double chartY, double chartWidth, double chartHeight)
        {
            // Any exception during conversion or hit testing is caught and ignored, so a failing
            // drawing makes the method return null rather than throw.
            try
            {
                // chartX is cast to int, which truncates it to a candle index: 42.7 becomes index
                // 42. The price is mapped to a y position within chartHeight.
                var screenPt = new Point(
                    _viewport.IndexToX((int)chartX, chartWidth, 0),
                    _viewport.PriceToY(chartY, chartHeight));

                var drawings = _drawingManager.Drawings;
                // Walks the list from its end, so later entries in Drawings are tested first and
                // win when two drawings overlap. Hidden drawings are skipped.
                for (int i = drawings.Count - 1; i >= 0; i--)
                {
                    var drawing = drawings[i];
                    if (drawing.IsVisible && drawing.HitTest(screenPt, _viewport, chartWidth, chartHeight))
                        return drawing;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the topmost drawing that contains or is near the given chart coordinates (for right-click context menu).
        /// Uses HitTest and falls back to point-inside bounds for selected drawings.
        /// </summary>
        internal DrawingObject? HitTestDrawingForContextMenu(double chartX, double chartY, double chartWidth, double chartHeight)
        {
            // The normal hit test is tried first, and its result is returned when it finds
            // something.
            var hit = HitTestDrawing(chartX, chartY, chartWidth, chartHeight);
            if (hit != null) return hit;

            // Fallback: simple point-in-bounds using screen coordinates
            try
            {
                // Builds the screen point the same way as HitTestDrawing, with chartX truncated to
                // a candle index.
                var screenPt = new Point(
                    _viewport.IndexToX((int)chartX, chartWidth, 0),
                    _viewport.PriceToY(chartY, chartHeight));

                var drawings = _drawingManager.Drawings;
                for (int i = drawings.Count - 1; i >= 0; i--)
                {
                    var drawing = drawings[i];
                    // Only visible, selected drawings take part in the bounds fallback, so an
                    // unselected drawing near the point is not returned here.
                    if (!drawing.IsVisible || !drawing.IsSelected) continue;
                    // Uses GetDrawingBoundsContains instead of the drawing's own HitTest, so a
                    // point inside a selected drawing's bounds counts even when HitTest missed it.
                    if (GetDrawingBoundsContains(drawing, screenPt, chartWidth, chartHeight))
                        return drawing;
                }
            }
            catch (Exception) { }
            // Returns null when neither pass finds a drawing or when an exception was caught.
            return null;
        }

        #endregion Broker Position Line Events
    }
}
