/*
 * Connects a chart controller to its plot control and services, then offers small accessors and
 * toolbar-action classifiers to the rest of the partial class. Initialize stores the plot, data
 * service, tab id, owner view and oscillator pane manager. It re-subscribes to toolbar actions and
 * builds a render coalescer that refreshes the plot, plus a debounced indicator save coalescer.
 * Indicator services come from the application service provider, and the indicator manager view
 * model is created only when both the indicator service and the renderer resolve. The selection
 * manager is built last; selection changes lead to coalesced redraws and edits lead to
 * SaveDrawings, while the stored chart data list is read by RefreshIndicators and HasChartData.
 */
using Avalonia;
using Avalonia.Threading;
using ScottPlot;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Handlers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using BriveTra.Client;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    public partial class ChartController
    {
        /// <summary>
        /// Each call assigns new coalescers and a new selection manager to the fields, and a new
        /// indicator manager when its services resolve. Because the lambdas below read fields when
        /// they run rather than at subscription time, they use whatever instances the latest call
        /// stored.
        /// </summary>
        public void Initialize(
            ScottPlot.Avalonia.AvaPlot avaPlot,
            Infrastructure.Services.ChartDataService chartDataService,
            string? tabId = null,
            object? ownerChartView = null,
            OscillatorPaneManager? oscillatorPaneManager = null,
            object? chartSyncManager = null)
        {
            _avaPlot = avaPlot;
            _chartDataService = chartDataService;
            _ownerChartView = ownerChartView;
            // A null tabId is accepted and stored as is, so CurrentTabId is null after a call that
            // omits it.
            CurrentTabId = tabId;
            _oscillatorPaneManager = oscillatorPaneManager;
            
            // Always unsubscribe first to prevent duplicate subscriptions if Initialize is called again
            _bridge.OnToolbarAction -= HandleToolbarAction;
            // Removing a handler that was never attached does nothing in .NET, so the first call
            // is unaffected by the preceding removal.
            _bridge.OnToolbarAction += HandleToolbarAction;
            
            // Initialize render coalescer - batches multiple render requests into single UI update
            _renderCoalescer = new Infrastructure.Rendering.ChartRenderCoalescer(() => _avaPlot?.Refresh());
            
            // _indicatorPersistenceService is not assigned in this method, so the coalescer
            // receives whatever the field already holds when Initialize runs; saves are debounced
            // by 500 ms.
            _indicatorSaveCoalescer = new Application.Services.IndicatorSaveCoalescer(_indicatorPersistenceService, debounceMs: 500);
            
            // When no service provider exists, the indicator fields are left untouched and no
            // indicator manager is built, so on a first call GetIndicatorManager returns null.
            if (App.Services != null)
            {
                // GetService returns null for an unregistered type, and the `as` cast also gives
                // null on a type mismatch, so each lookup can leave its field null rather than
                // throwing.
                _indicatorService = App.Services.GetService(typeof(Application.Services.IndicatorService)) as Application.Services.IndicatorService;
                _indicatorRenderer = App.Services.GetService(typeof(IIndicatorRenderer)) as IIndicatorRenderer;
                _backgroundIndicatorService = App.Services.GetService(typeof(Application.Services.BackgroundIndicatorService)) as Application.Services.BackgroundIndicatorService;
                _indicatorCacheService = App.Services.GetService(typeof(Infrastructure.Services.IndicatorCacheService)) as Infrastructure.Services.IndicatorCacheService;
                
                // Only the indicator service and renderer are required here; the background and
                // cache services may be null without blocking indicator manager creation.
                if (_indicatorService != null && _indicatorRenderer != null)
                {
                    _indicatorManager = new IndicatorManagerViewModel();
                    _indicatorManager.OnIndicatorAdded += OnIndicatorAdded;
                    _indicatorManager.OnIndicatorRemoved += OnIndicatorRemoved;
                    _indicatorManager.OnIndicatorUpdated += OnIndicatorUpdated;
                    _indicatorManager.OnIndicatorVisibilityChanged += OnIndicatorVisibilityChanged;
                    _indicatorManager.OnIndicatorSettingsRequested += OnIndicatorSettingsRequested;
                    
                    // The pane provider and sync manager are wired only when the renderer is the
                    // ScottPlot implementation and a pane manager was supplied; other renderers
                    // get neither from this call.
                    if (_indicatorRenderer is Infrastructure.Rendering.ScottPlotIndicatorRenderer scottPlotRenderer && _oscillatorPaneManager != null)
                    {
                        // The lambda reads _oscillatorPaneManager each time it runs, so a later
                        // Initialize with another pane manager changes which panes the renderer
                        // receives.
                        scottPlotRenderer.SetOscillatorPaneProvider((id) => _oscillatorPaneManager.GetPane(id));
                        // chartSyncManager is typed as object and is passed on only inside this
                        // branch, so it is ignored whenever the conditions above fail.
                        if (chartSyncManager != null)
                        {
                            scottPlotRenderer.SetChartSyncManager(chartSyncManager);
                        }
                    }
                }
            }
            
            _selectionManager = new DrawingSelectionManager(SelectableDrawings);
            // Selecting or deselecting only requests a redraw through the coalescer, so several
            // quick selection changes collapse into fewer plot refreshes.
            _selectionManager.OnDrawingSelected += (_, _) => _renderCoalescer?.RequestUpdate();
            _selectionManager.OnDrawingDeselected += (_, _) => _renderCoalescer?.RequestUpdate();
            // A modified drawing is saved straight away through SaveDrawings; this handler does
            // not request a redraw.
            _selectionManager.OnDrawingModified += (_, _) => { SaveDrawings(); };
        }

        /// <summary>
        /// Returns null until Initialize has run.
        /// </summary>
        public DrawingSelectionManager? GetSelectionManager()
        {
            return _selectionManager;
        }

        /// <summary>
        /// Returns null before Initialize, or when the indicator service or renderer could not be
        /// resolved.
        /// </summary>
        public IndicatorManagerViewModel? GetIndicatorManager()
        {
            return _indicatorManager;
        }
        
        /// <summary>
        /// Does nothing when no data is stored or the list is empty. For example, after
        /// SetChartData with 200 bars it recomputes indicator values over those same 200 bars.
        /// </summary>
        public void RefreshIndicators()
        {
            if (_currentChartData != null && _currentChartData.Any())
            {
                UpdateIndicatorValues(_currentChartData);
            }
        }

        /// <summary>
        /// Reports true while a drawing handler mode is active or a selected drawing is being
        /// dragged. The handler manager is checked first, and before Initialize the missing
        /// selection manager simply counts as not dragging.
        /// </summary>
        public bool IsInteractingWithDrawing()
        {
            if (_handlerManager.IsAnyModeActive())
                return true;
                
            if (_selectionManager != null && _selectionManager.IsDragging)
                return true;
                
            return false;
        }
        
        /// <summary>
        /// Stores the caller's list reference, not a copy, so later changes the caller makes to the
        /// list are seen by RefreshIndicators and GetChartData.
        /// </summary>
        public void SetChartData(List<OHLCData> chartData)
        {
            _currentChartData = chartData;
        }

        /// <summary>
        /// Returns the same list instance that was stored, or null if none was set.
        /// </summary>
        public List<OHLCData>? GetChartData()
        {
            return _currentChartData;
        }

        public bool HasChartData()
        {
            // Uses the same emptiness rule as RefreshIndicators: null or zero bars means no data.
            return _currentChartData != null && _currentChartData.Count > 0;
        }

        public void LoadIndicatorsForCurrentSymbol()
        {
            // LoadIndicatorsAsync is not awaited, so this method returns as soon as that call
            // hands back control, possibly before loading completes.
            LoadIndicatorsAsync();
        }

        /// <summary>
        /// Classifies toolbar actions that start a drawing tool. AddText and AddLabel count as
        /// drawings here despite their Add prefix, and any action not listed returns false.
        /// </summary>
        private bool IsDrawingAction(ChartToolbarAction action)
        {
            return action is ChartToolbarAction.TrendLine
                or ChartToolbarAction.HorizontalLine
                or ChartToolbarAction.VerticalLine
                or ChartToolbarAction.ArrowedLine
                or ChartToolbarAction.Ray
                or ChartToolbarAction.FibonacciRetracement
                or ChartToolbarAction.FibonacciProjection
                or ChartToolbarAction.FibonacciChannel
                or ChartToolbarAction.FibonacciFan
                or ChartToolbarAction.AddText
                or ChartToolbarAction.AddLabel
                or ChartToolbarAction.ChartMarker
                or ChartToolbarAction.CycleLine
                or ChartToolbarAction.AndrewsPitchfork
                or ChartToolbarAction.Ellipse
                or ChartToolbarAction.Triangle
                or ChartToolbarAction.Rectangle
                or ChartToolbarAction.ElliottCorrectiveWave
                or ChartToolbarAction.ElliottMotive
                or ChartToolbarAction.FibonacciArcs
                or ChartToolbarAction.FibonacciTimeZone
                or ChartToolbarAction.GannFan
                or ChartToolbarAction.GannGrid
                or ChartToolbarAction.GannLine
                or ChartToolbarAction.StandardDeviationChannel
                or ChartToolbarAction.LinearRegressionChannel
                or ChartToolbarAction.TrendlineByAngle;
        }

        /// <summary>
        /// Classifies toolbar actions that add an indicator, including AddVolumes. None of its
        /// entries appear in IsDrawingAction, and a new toolbar action must be added to one of the
        /// two lists or both predicates return false for it.
        /// </summary>
        private bool IsIndicatorAction(ChartToolbarAction action)
        {
            return action is ChartToolbarAction.AddVolumes
                or ChartToolbarAction.AddMovingAverage
                or ChartToolbarAction.AddBollingerBands
                or ChartToolbarAction.AddRelativeStrengthIndex
                or ChartToolbarAction.AddCommodityChannelIndex
                or ChartToolbarAction.AddMACD
                or ChartToolbarAction.AddAdaptiveMovingAverage
                or ChartToolbarAction.AddADX
                or ChartToolbarAction.AddAverageDirectionalMovementIndex
                or ChartToolbarAction.AddAverageDirectionalMovementIndexWilder
                or ChartToolbarAction.AddParabolicSAR
                or ChartToolbarAction.AddWilliamsPercentRange
                or ChartToolbarAction.AddVariableIndexDynamicAverage
                or ChartToolbarAction.AddTripleExponentialMovingAverage
                or ChartToolbarAction.AddTripleExponentialAverage
                or ChartToolbarAction.AddDoubleExponentialMovingAverage
                or ChartToolbarAction.AddEnvelopes
                or ChartToolbarAction.AddFractalAdaptiveMovingAverage
                or ChartToolbarAction.AddIchimokuKinkoHyo
                or ChartToolbarAction.AddStandardDeviation
                or ChartToolbarAction.AddAverageTrueRange
                or ChartToolbarAction.AddBearsPower
                or ChartToolbarAction.AddBullsPower
                or ChartToolbarAction.AddChaikinOscillator
                or ChartToolbarAction.AddDeMarker
                or ChartToolbarAction.AddForceIndex
                or ChartToolbarAction.AddMomentum
                or ChartToolbarAction.AddMovingAverageOfOscillator
                or ChartToolbarAction.AddRelativeVigorIndex
                or ChartToolbarAction.AddStochasticOscillator
                or ChartToolbarAction.AddAccumulationDistribution
                or ChartToolbarAction.AddMoneyFlowIndex
                or ChartToolbarAction.AddOnBalanceVolume
                or ChartToolbarAction.AddAcceleratorOscillator
                or ChartToolbarAction.AddAlligator
                or ChartToolbarAction.AddAwesomeOscillator
                or ChartToolbarAction.AddFractals
                or ChartToolbarAction.AddGatorOscillator
                or ChartToolbarAction.AddMarketFacilitationIndex
                or ChartToolbarAction.AddRainbowMovingAverage
                or ChartToolbarAction.AddRainbowOscillator
                or ChartToolbarAction.AddTypicalPrice
                or ChartToolbarAction.AddWeightedClose
                or ChartToolbarAction.AddMedianPrice
                or ChartToolbarAction.AddPerformanceIndex
                or ChartToolbarAction.AddVolumeOscillator
                or ChartToolbarAction.AddKlingerVolumeOscillator
                or ChartToolbarAction.AddPriceVolumeTrend
                or ChartToolbarAction.AddTradeVolumeIndex
                or ChartToolbarAction.AddVolumeROC
                or ChartToolbarAction.AddPositiveVolumeIndex
                or ChartToolbarAction.AddNegativeVolumeIndex
                or ChartToolbarAction.AddEaseOfMovement
                or ChartToolbarAction.AddMassIndex
                or ChartToolbarAction.AddDetrendedPriceOscillator
                or ChartToolbarAction.AddLinearRegressionForecast
                or ChartToolbarAction.AddLinearRegressionSlope
                or ChartToolbarAction.AddLinearRegressionIntercept
                or ChartToolbarAction.AddLinearRegressionRSquared
                or ChartToolbarAction.AddPriceOscillator
                or ChartToolbarAction.AddChandeMomentumOscillator
                or ChartToolbarAction.AddChaikinMoneyFlow
                or ChartToolbarAction.AddVerticalHorizontalFilter
                or ChartToolbarAction.AddComparativeRelativeStrength
                or ChartToolbarAction.AddSwingIndex
                or ChartToolbarAction.AddAccumulativeSwingIndex
                or ChartToolbarAction.AddHighMinusLow
                or ChartToolbarAction.AddHighLowBands
                or ChartToolbarAction.AddFractalChaosBands
                or ChartToolbarAction.AddFractalChaosOscillator
                or ChartToolbarAction.AddStochasticMomentumIndex
                or ChartToolbarAction.AddUltimateOscillator
                or ChartToolbarAction.AddVariableMovingAverage
                or ChartToolbarAction.AddTimeSeriesMovingAverage
                or ChartToolbarAction.AddTriangularMovingAverage
                or ChartToolbarAction.AddWellesWilderSmoothing
                or ChartToolbarAction.AddPrimeNumberBands
                or ChartToolbarAction.AddPrimeNumberOscillator
                or ChartToolbarAction.AddHistoricalVolatility
                or ChartToolbarAction.AddPriceROC
                or ChartToolbarAction.AddAroon
                or ChartToolbarAction.AddAroonOscillator
                or ChartToolbarAction.AddChaikinVolatility
                or ChartToolbarAction.AddTrueRange
                or ChartToolbarAction.AddWilliamsAccumulationDistribution;
        }
    }
}
