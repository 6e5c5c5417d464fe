/*
 * Links one chart control and its view model to the commands of a chart tab or an older chart view
 * model, and to the chart toolbar bridge. Each Connect method subscribes lambdas to the view
 * model's events and to the DrawingManager, and records a matching removal in _unsubscribeActions.
 * Dispose runs every recorded removal in turn. Drawing-tool requests go through ToggleDrawingMode,
 * zoom requests through ZoomChart and ZoomReset, and indicator events from the indicator manager
 * go to the chart's Add/Remove calls. Nearly every operation ends with _chart.Refresh() so the
 * change is drawn at once.
 */
using System;
using System.Collections.Generic;
using AvaloniaColor = Avalonia.Media.Color;

namespace GARVARIA.UI.Chart
{
    /// <summary>
    /// Координация всех компонентов графика: UI, данные, события.
    /// Используется обеими ViewModel'ями (ChartViewModel и ChartTabViewModel).
    /// Heavy-lifting (indicators, drawings) делегируется в IndicatorManager и DrawingManager.
    /// </summary>
    public partial class ChartIntegrationService : IDisposable
    {
        #region Private fields

        /// <summary>
        /// The chart's data view model. It receives live ticks and interval changes, and answers
        /// GetChartInfo and the tick registry calls.
        /// </summary>
        private readonly StockChartViewModel _chartVm;
        /// <summary>
        /// Taken from the shared ChartToolbarBridge.Instance in the constructor. Only
        /// ConnectToBridge sends through this field; the drawing-completed handler calls Instance
        /// directly.
        /// </summary>
        private readonly GARVARIA.UI.Views.ToolWindow.Chart.IChartToolbarBridge _bridge;

        /// <summary>
        /// Created lazily by IndicatorManager or ConnectLegacyViewModel, or replaced by the tab's
        /// own manager in ConnectTabViewModel. The removal lambdas from WireIndicatorManager read
        /// this field when Dispose runs, so they act on whichever manager it holds at that moment.
        /// </summary>
        private GARVARIA.UI.ViewModels.IndicatorManagerViewModel? _indicatorManager;
        /// <summary>
        /// Non-null only after ConnectLegacyViewModel. IsLegacyConnected depends on it.
        /// </summary>
        private GARVARIA.UI.ViewModels.ChartViewModel? _legacyChartVm;
        /// <summary>
        /// Non-null only after ConnectTabViewModel. IsTabConnected depends on it.
        /// </summary>
        private GARVARIA.UI.ViewModels.ChartTabViewModel? _tabVm;
        /// <summary>
        /// Each entry undoes one subscription or registration. They run in insertion order on
        /// Dispose, and the list is then emptied.
        /// </summary>
        private readonly List<Action> _unsubscribeActions = new();
        /// <summary>
        /// Maps an indicator instance Id to the Type string recorded when it was added, or "" if
        /// Type was null. The removal handler uses it to pick the oscillator or overlay path for an
        /// Id it no longer has an instance for.
        /// </summary>
        private readonly Dictionary<Guid, string> _indicatorTypes = new();

        #endregion

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException if null. No subscriptions
        /// happen here, so the service stays inert until one of the Connect methods is called.
        /// </summary>
        public ChartIntegrationService(StockChart chart, StockChartViewModel chartVm)
        {
            _chart = chart ?? throw new ArgumentNullException(nameof(chart));
            _chartVm = chartVm ?? throw new ArgumentNullException(nameof(chartVm));
            _bridge = GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance;
        }

        /// <summary>
        /// The getter creates an empty manager if none is set yet. A manager created this way has
        /// no handlers attached unless a Connect method later calls WireIndicatorManager while it
        /// is still the field's value.
        /// </summary>
        public GARVARIA.UI.ViewModels.IndicatorManagerViewModel IndicatorManager
            => _indicatorManager ??= new GARVARIA.UI.ViewModels.IndicatorManagerViewModel();

        public Drawing.DrawingManager DrawingManager => _chart.DrawingManager;
        public int DrawingsCount => DrawingManager.Drawings.Count;
        public bool IsTabConnected => _tabVm != null;
        public bool IsLegacyConnected => _legacyChartVm != null;

        /// <summary>
        /// Each removal runs inside its own empty catch, so one throwing handler cannot stop the
        /// rest. Clearing the list makes a second Dispose do nothing. The chart and the view models
        /// are not disposed here.
        /// </summary>
        public void Dispose()
        {
            foreach (var unsubscribe in _unsubscribeActions)
            {
                try { unsubscribe(); } catch { }
            }
            _unsubscribeActions.Clear();
        }

        #region Events

        public event Action<Drawing.ChartDrawingMode>? DrawingModeChanged;
        public event Action? IndicatorsChanged;

        #endregion

        #region Connection — ChartTabViewModel

        /// <summary>
        /// Takes over the tab's IndicatorManager and subscribes to twelve drawing tools, mouse,
        /// clear and edit-mode commands, zoom, bid/ask ticks, symbol loads and the DrawingManager
        /// events. It then wires the indicator manager and the toolbar bridge. Calling it twice
        /// adds a second full set of handlers, and every one of them is recorded for Dispose.
        /// </summary>
        public void ConnectTabViewModel(GARVARIA.UI.ViewModels.ChartTabViewModel tabVm)
        {
            // Stored before anything is subscribed, so IsTabConnected is already true while the
            // handlers are being attached.
            _tabVm = tabVm;
            // Any manager created earlier by the IndicatorManager getter is dropped from the
            // field. WireIndicatorManager below then attaches to the tab's manager.
            _indicatorManager = tabVm.IndicatorManager;

            // --- Drawing toggle events
            Action trendLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.TrendLine);
            // Each request toggles its tool. A second request for the same tool returns the mode
            // to None, as ToggleDrawingMode explains.
            Action horizLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.HorizontalLine);
            Action vertLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.VerticalLine);
            Action arrowLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.ArrowedLine);
            Action ray = () => ToggleDrawingMode(Drawing.ChartDrawingMode.Ray);
            Action fibRet = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciRetracement);
            Action fibProj = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciProjection);
            Action fibChan = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciChannel);
            Action fibFan = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciFan);
            Action freeHand = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FreeHand);
            Action addText = () => ToggleDrawingMode(Drawing.ChartDrawingMode.AddText);
            Action addLabel = () => ToggleDrawingMode(Drawing.ChartDrawingMode.AddLabel);

            tabVm.OnTrendLineRequested += trendLine;
            tabVm.OnHorizontalLineRequested += horizLine;
            tabVm.OnVerticalLineRequested += vertLine;
            tabVm.OnArrowedLineRequested += arrowLine;
            tabVm.OnRayRequested += ray;
            tabVm.OnFibonacciRetracementRequested += fibRet;
            tabVm.OnFibonacciProjectionRequested += fibProj;
            tabVm.OnFibonacciChannelRequested += fibChan;
            tabVm.OnFibonacciFanRequested += fibFan;
            tabVm.OnFreeHandModeRequested += freeHand;
            tabVm.OnAddTextRequested += addText;
            tabVm.OnAddLabelRequested += addLabel;

            // Each removal lambda captures the same delegate instance that was added. The -= can
            // only match an instance that was subscribed, so these locals must not be rebuilt
            // inside the lambdas.
            _unsubscribeActions.Add(() => tabVm.OnTrendLineRequested -= trendLine);
            _unsubscribeActions.Add(() => tabVm.OnHorizontalLineRequested -= horizLine);
            _unsubscribeActions.Add(() => tabVm.OnVerticalLineRequested -= vertLine);
            _unsubscribeActions.Add(() => tabVm.OnArrowedLineRequested -= arrowLine);
            _unsubscribeActions.Add(() => tabVm.OnRayRequested -= ray);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciRetracementRequested -= fibRet);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciProjectionRequested -= fibProj);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciChannelRequested -= fibChan);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciFanRequested -= fibFan);
            _unsubscribeActions.Add(() => tabVm.OnFreeHandModeRequested -= freeHand);
            _unsubscribeActions.Add(() => tabVm.OnAddTextRequested -= addText);
            _unsubscribeActions.Add(() => tabVm.OnAddLabelRequested -= addLabel);

            // --- Mode/Cursor events
            Action mouse = () => DrawingManager.ResetMode();
            // Clears both the DrawingManager's list and the objects the chart itself holds, then
            // redraws. ExecuteContextMenuAction("ClearDrawings") repeats the same three steps.
            Action clearDrawings = () =>
            {
                DrawingManager.ClearAll();
                _chart.ClearDrawingObjects();
                _chart.Refresh();
            };
            // Edit mode does the same as the mouse command here: ResetMode leaves the current
            // drawing tool.
            Action editMode = () => DrawingManager.ResetMode();

            tabVm.OnMouseRequested += mouse;
            tabVm.OnClearDrawingsRequested += clearDrawings;
            tabVm.OnEditModeRequested += editMode;

            _unsubscribeActions.Add(() => tabVm.OnMouseRequested -= mouse);
            _unsubscribeActions.Add(() => tabVm.OnClearDrawingsRequested -= clearDrawings);
            _unsubscribeActions.Add(() => tabVm.OnEditModeRequested -= editMode);

            // --- Zoom events
            Action zoomIn = () => ZoomChart(1.2);
            // 1.2 narrows the visible window and 0.8 widens it. ZoomChart shows the effect on a
            // sample range.
            Action zoomOut = () => ZoomChart(0.8);
            Action zoomReset = () => ZoomReset();

            tabVm.OnZoomInRequested += zoomIn;
            tabVm.OnZoomOutRequested += zoomOut;
            tabVm.OnZoomResetRequested += zoomReset;

            _unsubscribeActions.Add(() => tabVm.OnZoomInRequested -= zoomIn);
            _unsubscribeActions.Add(() => tabVm.OnZoomOutRequested -= zoomOut);
            _unsubscribeActions.Add(() => tabVm.OnZoomResetRequested -= zoomReset);

            // --- Price updates
            // Используем SymbolName из tabVm (не полагаемся на _chartVm.Symbol)
            Action<double, double> bidAskHandler = (bid, ask) =>
            {
                // Определяем символ для обновления
                var symbolForUpdate = !string.IsNullOrWhiteSpace(tabVm.SymbolName)
                    ? tabVm.SymbolName
                    : _chartVm.Symbol;

                // Digits come from the chart view model, and the timestamp is the current server
                // time from TimeZoneManager at the moment the tick arrives. The tick's own arrival
                // time is not used.
                _chartVm.ApplyRealTick(symbolForUpdate, bid, ask, _chartVm.SymbolDigits, BriveTra.Utilities.TimeConverters.TimeZoneManager.Instance.GetCurrentServerTime());
            };
            tabVm.OnBidAskUpdated += bidAskHandler;
            _unsubscribeActions.Add(() => tabVm.OnBidAskUpdated -= bidAskHandler);

            // --- Symbol change
            Action<string, BriveTra.Core.Models.ValueObject.SymbolId, int, int> loadSymbol = (symbolName, symbolId, period, candleCount) =>
            {
                // Only the period reaches the chart view model here. It is converted to an
                // interval string and applied with ChangeInterval. The symbol name, id and candle
                // count carried by the event do not reach the chart through this handler.
                var intervalStr = StockChartViewModel.PeriodToIntervalString(period);
                _chartVm.ChangeInterval(intervalStr);
            };
            tabVm.OnLoadSymbolChartRequested += loadSymbol;
            _unsubscribeActions.Add(() => tabVm.OnLoadSymbolChartRequested -= loadSymbol);

            // --- Drawing completed
            Action drawingCompleted = () =>
            {
                // Redraws first, then tells the toolbar bridge that a drawing finished. Any
                // exception from the bridge is swallowed so a drawing still completes on the
                // chart.
                _chart.Refresh();
                try
                {
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarBridge.Instance.NotifyChartState(
                        GARVARIA.UI.Views.ToolWindow.Chart.ChartState.DrawingCompleted);
                }
                catch (Exception) { }
            };

            // --- Drawing selection
            Action<Drawing.DrawingObject> drawingSelected = (Drawing.DrawingObject d) => { };
            Action drawingDeselected = () => { };

            // These subscribe to the chart's DrawingManager, not to the tab, so they stay in
            // effect until Dispose, even if another tab view model connects later.
            DrawingManager.DrawingCompleted += drawingCompleted;
            DrawingManager.DrawingSelected += drawingSelected;
            DrawingManager.DrawingDeselected += drawingDeselected;

            _unsubscribeActions.Add(() => DrawingManager.DrawingCompleted -= drawingCompleted);
            _unsubscribeActions.Add(() => DrawingManager.DrawingSelected -= drawingSelected);
            _unsubscribeActions.Add(() => DrawingManager.DrawingDeselected -= drawingDeselected);

            // --- Indicator manager wiring
            WireIndicatorManager();

            // --- Связать с NativeToolbar bridge
            ConnectToBridge(tabVm);
        }

        #endregion

        #region Connection — legacy ChartViewModel

        /// <summary>
        /// Wires the older view model for ten drawing tools, plus mouse, clear, edit mode, zoom and
        /// bid/ask. Compared with ConnectTabViewModel, it has no AddText or AddLabel, no
        /// symbol-load handler, no DrawingManager hookups and no toolbar bridge. It keeps an
        /// existing indicator manager and creates one only when none is set.
        /// </summary>
        public void ConnectLegacyViewModel(GARVARIA.UI.ViewModels.ChartViewModel chartVm)
        {
            _legacyChartVm = chartVm;

            if (_indicatorManager == null)
            {
                _indicatorManager = new GARVARIA.UI.ViewModels.IndicatorManagerViewModel();
            }

            // --- Drawing toggle events
            Action trendLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.TrendLine);
            Action horizLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.HorizontalLine);
            Action vertLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.VerticalLine);
            Action arrowLine = () => ToggleDrawingMode(Drawing.ChartDrawingMode.ArrowedLine);
            Action ray = () => ToggleDrawingMode(Drawing.ChartDrawingMode.Ray);
            Action fibRet = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciRetracement);
            Action fibProj = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciProjection);
            Action fibChan = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciChannel);
            Action fibFan = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FibonacciFan);
            Action freeHand = () => ToggleDrawingMode(Drawing.ChartDrawingMode.FreeHand);

            chartVm.OnTrendLineRequested += trendLine;
            chartVm.OnHorizontalLineRequested += horizLine;
            chartVm.OnVerticalLineRequested += vertLine;
            chartVm.OnArrowedLineRequested += arrowLine;
            chartVm.OnRayRequested += ray;
            chartVm.OnFibonacciRetracementRequested += fibRet;
            chartVm.OnFibonacciProjectionRequested += fibProj;
            chartVm.OnFibonacciChannelRequested += fibChan;
            chartVm.OnFibonacciFanRequested += fibFan;
            chartVm.OnFreeHandModeRequested += freeHand;

            _unsubscribeActions.Add(() => chartVm.OnTrendLineRequested -= trendLine);
            _unsubscribeActions.Add(() => chartVm.OnHorizontalLineRequested -= horizLine);
            _unsubscribeActions.Add(() => chartVm.OnVerticalLineRequested -= vertLine);
            _unsubscribeActions.Add(() => chartVm.OnArrowedLineRequested -= arrowLine);
            _unsubscribeActions.Add(() => chartVm.OnRayRequested -= ray);
            _unsubscribeActions.Add(() => chartVm.OnFibonacciRetracementRequested -= fibRet);
            _unsubscribeActions.Add(() => chartVm.OnFibonacciProjectionRequested -= fibProj);
            _unsubscribeActions.Add(() => chartVm.OnFibonacciChannelRequested -= fibChan);
            _unsubscribeActions.Add(() => chartVm.OnFibonacciFanRequested -= fibFan);
            _unsubscribeActions.Add(() => chartVm.OnFreeHandModeRequested -= freeHand);

            // --- Mode/Cursor events
            Action mouse = () => DrawingManager.ResetMode();
            Action clearDrawings = () =>
            {
                DrawingManager.ClearAll();
                _chart.ClearDrawingObjects();
                _chart.Refresh();
            };
            Action editMode = () => DrawingManager.ResetMode();

            chartVm.OnMouseRequested += mouse;
            chartVm.OnClearDrawingsRequested += clearDrawings;
            chartVm.OnEditModeRequested += editMode;

            _unsubscribeActions.Add(() => chartVm.OnMouseRequested -= mouse);
            _unsubscribeActions.Add(() => chartVm.OnClearDrawingsRequested -= clearDrawings);
            _unsubscribeActions.Add(() => chartVm.OnEditModeRequested -= editMode);

            // --- Zoom events
            Action zoomIn = () => ZoomChart(1.2);
            Action zoomOut = () => ZoomChart(0.8);
            Action zoomReset = () => ZoomReset();

            chartVm.OnZoomInRequested += zoomIn;
            chartVm.OnZoomOutRequested += zoomOut;
            chartVm.OnZoomResetRequested += zoomReset;

            _unsubscribeActions.Add(() => chartVm.OnZoomInRequested -= zoomIn);
            _unsubscribeActions.Add(() => chartVm.OnZoomOutRequested -= zoomOut);
            _unsubscribeActions.Add(() => chartVm.OnZoomResetRequested -= zoomReset);

            // --- Price updates
            Action<double, double> bidAskHandler = (bid, ask) =>
            {
                // Для legacy версии используем Symbol из _chartVm
                _chartVm.ApplyRealTick(_chartVm.Symbol, bid, ask, _chartVm.SymbolDigits, BriveTra.Utilities.TimeConverters.TimeZoneManager.Instance.GetCurrentServerTime());
            };
            chartVm.OnBidAskUpdated += bidAskHandler;
            _unsubscribeActions.Add(() => chartVm.OnBidAskUpdated -= bidAskHandler);

            // --- Indicator manager wiring
            WireIndicatorManager();
        }

        #endregion

        #region Tick Registry Integration

        /// <summary>
        /// Зарегистрировать ViewModel в реестре тиков для live-обновлений.
        /// Без этого графики не получат тики по данному символу,
        /// даже если HasRealTicks=True.
        /// </summary>
        /// <remarks>
        /// ВАЖНО: Этот метод нужно вызывать после создания ChartViewModel
        /// и перед загрузкой данных. Регистрация происходит по Symbol (case-insensitive).
        /// </remarks>
        public void RegisterWithTickRegistry(string symbolName)
        {
            // The registry keys by symbol name. The matching Unregister is queued at once, so
            // Dispose removes this registration even if UnregisterFromTickRegistry is never
            // called.
            ViewModels.ChartViewModelRegistry.Instance.Register(symbolName, _chartVm);

            // Автоматически отменяем регистрацию при Dispose
            _unsubscribeActions.Add(() =>
                ViewModels.ChartViewModelRegistry.Instance.Unregister(symbolName, _chartVm));

            
        }

        /// <summary>
        /// Отменить регистрацию из реестра тиков.
        /// Вызывается при переключении символа или закрытии вкладки.
        /// </summary>
        public void UnregisterFromTickRegistry(string symbolName)
        {
            // Removes the registration immediately, but the Unregister queued by
            // RegisterWithTickRegistry stays in the list and runs again on Dispose.
            ViewModels.ChartViewModelRegistry.Instance.Unregister(symbolName, _chartVm);
        }

        #endregion
        #region Indicator Manager Wiring

        /// <summary>
        /// Does nothing when no manager is set. Otherwise it subscribes four handlers and queues
        /// their removal. Added, removed and updated each change the chart and then raise
        /// IndicatorsChanged. A visibility change only redraws.
        /// </summary>
        private void WireIndicatorManager()
        {
            if (_indicatorManager == null) return;

            Action<Domain.Models.Indicators.IndicatorInstance> addedHandler = (instance) =>
            {
                // The type is recorded before the chart is changed, so a later removal of this Id
                // can still find it.
                _indicatorTypes[instance.Id] = instance.Type ?? "";
                ApplyIndicatorToChart(instance);
                IndicatorsChanged?.Invoke();
            };

            Action<Guid> removedHandler = (id) =>
            {
                // The chart is asked to remove the type recorded when the instance was added, so
                // oscillators go to RemoveOscillator. Unknown ids fall back to the Guid's string form.
                var name = _indicatorTypes.TryGetValue(id, out var t) ? t : id.ToString();
                _indicatorTypes.Remove(id);
                RemoveIndicatorFromChart(name);
                IndicatorsChanged?.Invoke();
            };

            Action<Domain.Models.Indicators.IndicatorInstance> updatedHandler = (instance) =>
            {
                // The Id's string form is the removal key here, not the recorded type. The
                // instance is then applied again with its current inputs.
                RemoveIndicatorFromChart(instance.Id.ToString());
                ApplyIndicatorToChart(instance);
                IndicatorsChanged?.Invoke();
            };

            // The id and visible flag are not passed to the chart. The handler only triggers a
            // redraw.
            Action<Guid, bool> visibilityHandler = (id, visible) => _chart.Refresh();

            _indicatorManager.OnIndicatorAdded += addedHandler;
            _indicatorManager.OnIndicatorRemoved += removedHandler;
            _indicatorManager.OnIndicatorUpdated += updatedHandler;
            _indicatorManager.OnIndicatorVisibilityChanged += visibilityHandler;

            _unsubscribeActions.Add(() => _indicatorManager.OnIndicatorAdded -= addedHandler);
            _unsubscribeActions.Add(() => _indicatorManager.OnIndicatorRemoved -= removedHandler);
            _unsubscribeActions.Add(() => _indicatorManager.OnIndicatorUpdated -= updatedHandler);
            _unsubscribeActions.Add(() => _indicatorManager.OnIndicatorVisibilityChanged -= visibilityHandler);
        }

        #endregion

        #region Chart Operations (public API для обеих ViewModel'ей)

        /// <summary>
        /// Picks a chart call by substring of the upper-cased Type, checked in the order written,
        /// so the order decides the match. For example, "WMA" contains MA and gets SMA, "EMA" gets
        /// EMA, and "MACD" skips the first two tests and reaches the MACD branch. A type that
        /// matches no branch adds nothing but still redraws.
        /// </summary>
        public void ApplyIndicatorToChart(Domain.Models.Indicators.IndicatorInstance instance)
        {
            var typeUpper = instance.Type?.ToUpperInvariant() ?? "";
            // Period is used only when the stored value is a boxed int. A missing key, or a value
            // of another type such as 20.0 as a double, gives 14.
            var period = instance.InputValues.TryGetValue("Period", out var p) && p is int i ? i : 14;

            if (typeUpper.Contains("SMA") ||
                (typeUpper.Contains("MA") && !typeUpper.Contains("EMA") && !typeUpper.Contains("MACD")))
                _chart.AddSMA(period);
            else if (typeUpper.Contains("EMA"))
                _chart.AddEMA(period);
            else if (typeUpper.Contains("BOLL") || typeUpper.Contains("BB"))
                _chart.AddBollingerBands(); // 20, 2.0 defaults
            else if (typeUpper.Contains("RSI"))
                _chart.AddRSI(period);
            else if (typeUpper.Contains("MACD"))
            {
                // The same int-only rule applies here. Missing or non-int Fast, Slow or Signal
                // values fall back to 12, 26 and 9. The three trailing nulls leave the colors to
                // the chart.
                var fast = instance.InputValues.TryGetValue("Fast", out var f) && f is int fi ? fi : 12;
                var slow = instance.InputValues.TryGetValue("Slow", out var s) && s is int si ? si : 26;
                var signal = instance.InputValues.TryGetValue("Signal", out var sig) && sig is int sigi ? sigi : 9;
                _chart.AddMACD(fast, slow, signal, null, null, null);
            }
            else if (typeUpper.Contains("STOCH"))
                _chart.AddStochastic(period);
            else if (typeUpper.Contains("CCI"))
                _chart.AddCCI(period);
            else if (typeUpper.Contains("ATR"))
                _chart.AddATR(period);

            _chart.Refresh();
        }

        /// <summary>
        /// Chooses the chart call by case-insensitive name prefix, and takes the period from the
        /// text after the first underscore. For example, "rsi_21" adds RSI 21 in the given color
        /// and "EMA" adds EMA 14. The values array is not passed on to the chart. Bollinger Bands
        /// use the chart's defaults and ignore the color.
        /// </summary>
        public void ApplyIndicatorToChart(string indicatorName, double[] values, AvaloniaColor color)
        {
            if (indicatorName.StartsWith("SMA", StringComparison.OrdinalIgnoreCase))
            {
                var p = ExtractPeriod(indicatorName);
                _chart.AddSMA(p, color);
            }
            else if (indicatorName.StartsWith("EMA", StringComparison.OrdinalIgnoreCase))
            {
                var p = ExtractPeriod(indicatorName);
                _chart.AddEMA(p, color);
            }
            else if (indicatorName.StartsWith("BB", StringComparison.OrdinalIgnoreCase))
                _chart.AddBollingerBands();
            else if (indicatorName.StartsWith("RSI", StringComparison.OrdinalIgnoreCase))
            {
                var p = ExtractPeriod(indicatorName);
                _chart.AddRSI(p, color);
            }
            else if (indicatorName.StartsWith("MACD", StringComparison.OrdinalIgnoreCase))
                _chart.AddMACD(12, 26, 9, color, null, null);
            else if (indicatorName.StartsWith("Stochastic", StringComparison.OrdinalIgnoreCase))
                _chart.AddStochastic(14, 3, color);
            else if (indicatorName.StartsWith("CCI", StringComparison.OrdinalIgnoreCase))
            {
                var p = ExtractPeriod(indicatorName);
                _chart.AddCCI(p, color);
            }
            else if (indicatorName.StartsWith("ATR", StringComparison.OrdinalIgnoreCase))
            {
                var p = ExtractPeriod(indicatorName);
                _chart.AddATR(p, color);
            }

            _chart.Refresh();
        }

        /// <summary>
        /// Names containing RSI, MACD, STOCH, CCI or ATR, in any case, are sent to
        /// RemoveOscillator. All others go to RemoveIndicator. The name is passed on in its
        /// original case, so the chart must store entries under the same spelling.
        /// </summary>
        public void RemoveIndicatorFromChart(string indicatorName)
        {
            var nameUpper = indicatorName.ToUpperInvariant();
            if (nameUpper.Contains("RSI") || nameUpper.Contains("MACD") ||
                nameUpper.Contains("STOCH") || nameUpper.Contains("CCI") ||
                nameUpper.Contains("ATR"))
            {
                _chart.RemoveOscillator(indicatorName);
            }
            else
            {
                _chart.RemoveIndicator(indicatorName);
            }
            _chart.Refresh();
        }

        /// <summary>
        /// Empties both the overlay list and the oscillator list on the chart. It does not touch
        /// the indicator manager or _indicatorTypes.
        /// </summary>
        public void ClearAllIndicators()
        {
            _chart.ClearIndicators();
            _chart.ClearOscillators();
            _chart.Refresh();
        }

        public Drawing.DrawingObject GetSelectedDrawing() => DrawingManager.SelectedDrawing;

        public void RemoveSelectedDrawing()
        {
            DrawingManager.RemoveSelected();
            _chart.Refresh();
        }

        public void DeselectAllDrawings()
        {
            DrawingManager.DeselectAll();
            _chart.Refresh();
        }

        /// <summary>
        /// Only the exact string "Black" selects the dark background. Any other value, including
        /// "black", gives white. The fill colors are set equal to the body colors, and a new theme
        /// object replaces the chart's current one.
        /// </summary>
        public void ApplyChartProperties(bool showGrid, string backgroundColor,
            AvaloniaColor bullishColor, AvaloniaColor bearishColor)
        {
            var theme = new Models.ChartTheme
            {
                BackgroundColor = AvaloniaColor.Parse(backgroundColor == "Black" ? "#131722" : "#FFFFFF"),
                BullishColor = bullishColor,
                BearishColor = bearishColor,
                BullishFillColor = bullishColor,
                BearishFillColor = bearishColor
            };
            _chart.ChartTheme = theme;
            _chart.ShowGrid = showGrid;
            _chart.Refresh();
        }

        /// <summary>
        /// Returns values read from the chart view model at the time of the call. Later changes do
        /// not update the tuple.
        /// </summary>
        public (string Symbol, int Digits, double LastPrice, string Interval) GetChartInfo()
        {
            return (
                _chartVm.Symbol,
                _chartVm.SymbolDigits,
                _chartVm.LastPrice,
                _chartVm.Interval);
        }

        /// <summary>
        /// Action names are matched case-sensitively. Any string not listed is ignored without
        /// error, and no redraw happens for it.
        /// </summary>
        public void ExecuteContextMenuAction(string action)
        {
            switch (action)
            {
                case "ClearDrawings":
                    DrawingManager.ClearAll();
                    _chart.ClearDrawingObjects();
                    _chart.Refresh();
                    break;
                case "DeselectAll":
                    DrawingManager.DeselectAll();
                    _chart.Refresh();
                    break;
                case "RemoveSelected":
                    DrawingManager.RemoveSelected();
                    _chart.Refresh();
                    break;
                case "ZoomIn":
                    ZoomChart(1.2);
                    break;
                case "ZoomOut":
                    ZoomChart(0.8);
                    break;
                case "ZoomReset":
                    ZoomReset();
                    break;
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Selecting the tool that is already active turns drawing off. For example, TrendLine
        /// while in TrendLine gives None, and TrendLine while in Ray gives TrendLine. The event
        /// reports CurrentMode as read back after SetMode, not the requested value.
        /// </summary>
        private void ToggleDrawingMode(Drawing.ChartDrawingMode mode)
        {
            var dm = DrawingManager;
            var newMode = dm.CurrentMode == mode
                ? Drawing.ChartDrawingMode.None
                : mode;
            dm.SetMode(newMode);
            DrawingModeChanged?.Invoke(dm.CurrentMode);
            _chart.Refresh();
        }

        /// <summary>
        /// Keeps the centre and divides the half-width by the factor, with a minimum half-width of
        /// 5 candles. For example, with a visible range of 100 to 200: factor 1.2 gives centre 150
        /// and half-width (int)(50/1.2) = 41, so 109 to 191; factor 0.8 gives 62, so 88 to 212. The
        /// left edge is clamped at 0 and the right edge at CandleCount + 20.
        /// </summary>
        private void ZoomChart(double factor)
        {
            var (start, end) = _chart.GetVisibleXRange();
            var center = (start + end) / 2;
            var range = (int)((end - start) / 2.0 / factor);
            range = Math.Max(5, range);
            _chart.SetVisibleXRange(Math.Max(0, center - range), Math.Min(_chart.CandleCount + 20, center + range));
            _chart.Refresh();
        }

        /// <summary>
        /// Shows the last 100 candles. With 250 candles the range is 150 to 250; with 40 it is 0 to
        /// 40. With no candles the range is left as it is and only a redraw happens.
        /// </summary>
        private void ZoomReset()
        {
            var count = _chart.CandleCount;
            if (count > 0)
            {
                _chart.SetVisibleXRange(Math.Max(0, count - 100), count);
            }
            _chart.Refresh();
        }

        /// <summary>
        /// Forwards fifteen tab requests to the shared toolbar bridge as ChartToolbarAction values:
        /// three zoom commands, eleven drawing tools and clear. Edit mode, AddText and AddLabel are
        /// not forwarded. These handlers are added after the local ones, so for the same event the
        /// chart changes first and the bridge is told afterwards.
        /// </summary>
        private void ConnectToBridge(GARVARIA.UI.ViewModels.ChartTabViewModel tabVm)
        {
            // 1) Zoom
            Action bridgeZoomIn = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.ZoomIn);
            Action bridgeZoomOut = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.ZoomOut);
            Action bridgeZoomReset = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.ZoomReset);

            // 2) Drawing tools
            Action bridgeTrend = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.TrendLine);
            Action bridgeMouse = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.Mouse);
            Action bridgeHLine = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.HorizontalLine);
            Action bridgeVLine = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.VerticalLine);
            Action bridgeArrow = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.ArrowedLine);
            Action bridgeFibRet = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.FibonacciRetracement);
            Action bridgeFibProj = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.FibonacciProjection);
            Action bridgeFibChan = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.FibonacciChannel);
            Action bridgeFibFan = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.FibonacciFan);
            Action bridgeFreeHand = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.FreeHand);
            Action bridgeRay = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.Ray);
            Action bridgeClear = () =>
                _bridge.SendToolbarAction(
                    GARVARIA.UI.Views.ToolWindow.Chart.ChartToolbarAction.ClearDrawings);

            // 3) Подписываемся на события из tabVm
            tabVm.OnZoomInRequested += bridgeZoomIn;
            tabVm.OnZoomOutRequested += bridgeZoomOut;
            tabVm.OnZoomResetRequested += bridgeZoomReset;

            tabVm.OnTrendLineRequested += bridgeTrend;
            tabVm.OnMouseRequested += bridgeMouse;
            tabVm.OnHorizontalLineRequested += bridgeHLine;
            tabVm.OnVerticalLineRequested += bridgeVLine;
            tabVm.OnArrowedLineRequested += bridgeArrow;
            tabVm.OnFibonacciRetracementRequested += bridgeFibRet;
            tabVm.OnFibonacciProjectionRequested += bridgeFibProj;
            tabVm.OnFibonacciChannelRequested += bridgeFibChan;
            tabVm.OnFibonacciFanRequested += bridgeFibFan;
            tabVm.OnFreeHandModeRequested += bridgeFreeHand;
            tabVm.OnRayRequested += bridgeRay;
            tabVm.OnClearDrawingsRequested += bridgeClear;

            // 4) Сохраняем unsubscribe actions
            _unsubscribeActions.Add(() => tabVm.OnZoomInRequested -= bridgeZoomIn);
            _unsubscribeActions.Add(() => tabVm.OnZoomOutRequested -= bridgeZoomOut);
            _unsubscribeActions.Add(() => tabVm.OnZoomResetRequested -= bridgeZoomReset);
            _unsubscribeActions.Add(() => tabVm.OnTrendLineRequested -= bridgeTrend);
            _unsubscribeActions.Add(() => tabVm.OnMouseRequested -= bridgeMouse);
            _unsubscribeActions.Add(() => tabVm.OnHorizontalLineRequested -= bridgeHLine);
            _unsubscribeActions.Add(() => tabVm.OnVerticalLineRequested -= bridgeVLine);
            _unsubscribeActions.Add(() => tabVm.OnArrowedLineRequested -= bridgeArrow);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciRetracementRequested -= bridgeFibRet);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciProjectionRequested -= bridgeFibProj);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciChannelRequested -= bridgeFibChan);
            _unsubscribeActions.Add(() => tabVm.OnFibonacciFanRequested -= bridgeFibFan);
            _unsubscribeActions.Add(() => tabVm.OnFreeHandModeRequested -= bridgeFreeHand);
            _unsubscribeActions.Add(() => tabVm.OnRayRequested -= bridgeRay);
            _unsubscribeActions.Add(() => tabVm.OnClearDrawingsRequested -= bridgeClear);
        }

        /// <summary>Извлекаем период из имени индикатора вида "SMA_14"</summary>
        private static int ExtractPeriod(string name)
        {
            // Only the part after the first underscore is parsed. For example, "SMA_50" gives 50,
            // "SMA_50_x" also gives 50, and "SMA" or "SMA_abc" gives 14.
            var parts = name.Split('_');
            return parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 14;
        }

        #endregion
    }
}
