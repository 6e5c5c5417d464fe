/*
 * Routes toolbar actions from the mediator event into this chart controller. A guard drops most
 * actions unless this controller has an owning ChartView that the bridge reports as active. A
 * large switch then turns each action into a drawing-mode toggle, an indicator key string, a fixed
 * timeframe integer, a chart display type or a dedicated handler. Changes to plot content happen
 * under the plot's Sync lock and are followed by a coalesced render request and a save
 * (SaveDrawings, QueueIndicatorSave or a fire-and-forget cache write). Refresh, trade-window and
 * remove-readings work is posted to the Avalonia UI thread, and the mode flags report their new
 * state back through the bridge.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Rendering;
using GARVARIA.UI.Views.ToolWindow.Chart.Handlers;
using GARVARIA.UI.ViewModels;
using ScottPlot.Avalonia;
using Avalonia.Threading;

namespace GARVARIA.UI.Views.ToolWindow.Chart
{
    /// <summary>
    /// Chart controller for handling chart interactions (drawing, zoom, etc.)
    /// </summary>
    public partial class ChartController
    {
        /// <summary>
        /// Handles toolbar actions received via the mediator.
        /// CRITICAL: Only processes actions if:
        /// 1. This controller's ChartView is active (_bridge.IsActiveChart check)
        /// 2. This controller is assigned to its ChartView (_ownerChartView != null)
        /// Special case: UpdateCandle, ChartShift and AutoScroll are allowed even if this chart is not active
        /// </summary>
        private void HandleToolbarAction(object? sender, ChartToolbarEventArgs e)
        {
            // Special case: UpdateCandle, ChartShift and AutoScroll skip the active chart checks
            if (e.Action != ChartToolbarAction.UpdateCandle && e.Action != ChartToolbarAction.ChartShift && e.Action != ChartToolbarAction.AutoScroll)
            {
                // CRITICAL: Check if this controller is assigned to its ChartView
                // If not assigned, skip processing (prevents toolbar from updating when controllers aren't properly linked)
                if (_ownerChartView == null)
                {
                    return; // Skip processing if not assigned
                }
                
                // CRITICAL: Only process actions if this chart is the active chart
                // This prevents multiple chart windows from listening to each other's toolbar actions
                // This prevents one chart's toolbar from updating when another chart loads a new symbol
                if (!_bridge.IsActiveChart(_ownerChartView))
                {
                    // Ignore this action - only process for the active chart
                    return;
                }
            }

            // From here on the action is either one of the three exempt ones or this chart is
            // owned and active. Cases that carry data test the payload's type with a pattern, so a
            // payload of the wrong type or a null payload makes that case do nothing and raise no
            // error. An action with no matching case also falls through silently.
            switch (e.Action)
            {
                case ChartToolbarAction.NewPosition:
                    HandleNewPosition();
                    break;

                case ChartToolbarAction.NewOrder:
                    HandleNewOrder();
                    break;

                case ChartToolbarAction.ZoomIn:
                    // The zoom handler changes the view first. Task.Run then calls
                    // CacheTimeframeToDiskWithIdAsync on a thread-pool thread, and the discard
                    // means the task is never awaited or observed, so the handler returns at once.
                    // CurrentPeriod is read inside the lambda, so its value is taken when the task
                    // runs, not when the button was pressed.
                    _zoomHandler.ZoomIn(_avaPlot!);
                    // Save to database (fire and forget)
                    _ = Task.Run(async () => await CacheTimeframeToDiskWithIdAsync(null, CurrentPeriod));
                    break;

                case ChartToolbarAction.ZoomOut:
                    // Same pattern as zoom in: the view changes first, then an unawaited
                    // background cache write for the current period.
                    _zoomHandler.ZoomOut(_avaPlot!);
                    // Save to database (fire and forget)
                    _ = Task.Run(async () => await CacheTimeframeToDiskWithIdAsync(null, CurrentPeriod));
                    break;

                case ChartToolbarAction.ZoomReset:
                    // ZoomReset is the only zoom call that gets the loaded candles, so the reset
                    // view can be fitted to _currentChartData; HandleRefresh replaces that list,
                    // so a reset after a refresh uses the merged candles.
                    _zoomHandler.ZoomReset(_avaPlot!, _currentChartData);
                    // Save to database (fire and forget)
                    _ = Task.Run(async () => await CacheTimeframeToDiskWithIdAsync(null, CurrentPeriod));
                    break;

                case ChartToolbarAction.Mouse:
                    // Unlike the drawing-tool cases this does not toggle: it always ends in
                    // DrawingMode.None, whatever tool was active.
                    HandleMouseMode();
                    break;

                case ChartToolbarAction.Plus:
                    // Plus mode shows context menu, which is handled elsewhere
                    HandlePlus();
                    break;

                case ChartToolbarAction.RemoveReadings:
                    HandleRemoveReadings();
                    break;

                case ChartToolbarAction.KeepDrawing:
                    // Only the flag flips. The current drawing mode is left alone, so an active
                    // tool stays active when KeepDrawing is switched on or off.
                    KeepDrawing = !KeepDrawing;
                    // UI update (button highlight) is handled by ChartPresenter
                    break;

                case ChartToolbarAction.TrendLine:
                    // Every drawing tool goes through ToggleDrawingMode. Pressing the tool that is
                    // already active turns it off and returns to None, while pressing another tool
                    // switches straight to it, because CurrentDrawingMode holds a single mode.
                    ToggleDrawingMode(DrawingMode.TrendLine);
                    break;

                case ChartToolbarAction.HorizontalLine:
                    ToggleDrawingMode(DrawingMode.HorizontalLine);
                    break;

                case ChartToolbarAction.VerticalLine:
                    ToggleDrawingMode(DrawingMode.VerticalLine);
                    break;

                case ChartToolbarAction.ArrowedLine:
                    ToggleDrawingMode(DrawingMode.ArrowedLine);
                    break;

                case ChartToolbarAction.Ray:
                    ToggleDrawingMode(DrawingMode.Ray);
                    break;

                case ChartToolbarAction.FibonacciRetracement:
                    ToggleDrawingMode(DrawingMode.FibonacciRetracement);
                    break;

                case ChartToolbarAction.FibonacciProjection:
                    ToggleDrawingMode(DrawingMode.FibonacciProjection);
                    break;

                case ChartToolbarAction.FibonacciChannel:
                    ToggleDrawingMode(DrawingMode.FibonacciChannel);
                    break;

                case ChartToolbarAction.FibonacciFan:
                    ToggleDrawingMode(DrawingMode.FibonacciFan);
                    break;

                case ChartToolbarAction.FreeHand:
                    ToggleDrawingMode(DrawingMode.FreeHand);
                    break;

                case ChartToolbarAction.AddText:
                    ToggleDrawingMode(DrawingMode.AddText);
                    break;

                case ChartToolbarAction.AddLabel:
                    ToggleDrawingMode(DrawingMode.AddLabel);
                    break;

                case ChartToolbarAction.ChartMarker:
                    ToggleDrawingMode(DrawingMode.ChartMarker);
                    break;

                case ChartToolbarAction.CycleLine:
                    ToggleDrawingMode(DrawingMode.CycleLine);
                    break;

                case ChartToolbarAction.AndrewsPitchfork:
                    ToggleDrawingMode(DrawingMode.AndrewsPitchfork);
                    break;

                case ChartToolbarAction.Ellipse:
                    ToggleDrawingMode(DrawingMode.Ellipse);
                    break;

                case ChartToolbarAction.Triangle:
                    ToggleDrawingMode(DrawingMode.Triangle);
                    break;

                case ChartToolbarAction.Rectangle:
                    ToggleDrawingMode(DrawingMode.Rectangle);
                    break;

                case ChartToolbarAction.ElliottCorrectiveWave:
                    ToggleDrawingMode(DrawingMode.ElliottCorrectiveWave);
                    break;

                case ChartToolbarAction.ElliottMotive:
                    ToggleDrawingMode(DrawingMode.ElliottMotive);
                    break;

                case ChartToolbarAction.FibonacciArcs:
                    ToggleDrawingMode(DrawingMode.FibonacciArcs);
                    break;

                case ChartToolbarAction.FibonacciTimeZone:
                    ToggleDrawingMode(DrawingMode.FibonacciTimeZone);
                    break;

                case ChartToolbarAction.GannFan:
                    ToggleDrawingMode(DrawingMode.GannFan);
                    break;

                case ChartToolbarAction.GannGrid:
                    ToggleDrawingMode(DrawingMode.GannGrid);
                    break;

                case ChartToolbarAction.GannLine:
                    ToggleDrawingMode(DrawingMode.GannLine);
                    break;

                case ChartToolbarAction.StandardDeviationChannel:
                    ToggleDrawingMode(DrawingMode.StandardDeviationChannel);
                    break;

                case ChartToolbarAction.LinearRegressionChannel:
                    ToggleDrawingMode(DrawingMode.LinearRegressionChannel);
                    break;

                case ChartToolbarAction.TrendlineByAngle:
                    ToggleDrawingMode(DrawingMode.TrendlineByAngle);
                    break;

                case ChartToolbarAction.EditMode:
                    // Edit mode for modifying drawings (not a drawing tool, but mode toggle)
                    ToggleDrawingMode(DrawingMode.Edit);
                    break;

                case ChartToolbarAction.ClearDrawings:
                    // With no plot nothing is cleared and SaveDrawings is not called either, so
                    // the saved drawings stay unchanged.
                    if (_avaPlot != null)
                    {
                        // Holding the plot's Sync lock keeps a render pass from walking the
                        // plottable list while drawings are taken off it; the render request and
                        // the save are made only after the lock is released.
                        lock (_avaPlot.Plot.Sync)
                        {
                            // Deselect all drawings first
                            if (_selectionManager != null)
                            {
                                // Selection is cleared while the drawings are still on the plot,
                                // before either removal loop runs.
                                _selectionManager.DeselectAll(_avaPlot);
                            }
                            
                            // Clear from plot (only non-locked drawings)
                            foreach (var drawing in SelectableDrawings.Where(d => !d.DrawingSettings.IsLocked).ToList())
                            {
                                // ToList takes a snapshot of the filtered drawings, so removing
                                // items from SelectableDrawings inside the loop does not change
                                // the sequence being enumerated. Locked drawings are skipped and
                                // stay both on the plot and in the list.
                                drawing.Remove(_avaPlot);
                                SelectableDrawings.Remove(drawing);
                            }

                            // Clear all drawing objects from plot (only non-locked ones)
                            foreach (var drawing in DrawingObjects.Where(d => 
                            {
                                // Objects that are not SelectableDrawingObject have no lock
                                // setting and are always removed; a selectable object found here
                                // obeys the same IsLocked rule as the first loop.
                                if (d is SelectableDrawingObject selectableDrawing)
                                    return !selectableDrawing.DrawingSettings.IsLocked;
                                return true; // Non-selectable drawings can be cleared
                            }).ToList())
                            {
                                // Removal from the plot comes before removal from the list, and
                                // again iterates over a snapshot taken with ToList.
                                drawing.Remove(_avaPlot);
                                DrawingObjects.Remove(drawing);
                            }
                        }
                        // Request throttled render update
                        _renderCoalescer?.RequestUpdate();
                        // Saves what is left after the clear, which is the locked drawings, so
                        // they survive a reload while the cleared ones do not.
                        SaveDrawings();
                    }
                    break;

                case ChartToolbarAction.ToggleAppearance:
                    HandleAppearanceToggle();
                    break;

                case ChartToolbarAction.Login:
                    HandleLogin();
                    break;

                case ChartToolbarAction.LoadSymbolChart:
                    // LoadSymbolChart needs its payload; without a LoadSymbolChartPayload the
                    // toolbar press has no effect.
                    if (e.Payload is LoadSymbolChartPayload symbolPayload)
                    {
                        HandleLoadSymbolChart(symbolPayload);
                    }
                    break;

                case ChartToolbarAction.UpdateCandle:
                    // UpdateCandle skipped the ownership and active checks, so it also reaches
                    // controllers whose chart is not active or not owned; only a payload that is
                    // an OHLCData instance is passed on.
                    if (e.Payload is OHLCData candle)
                    {
                        HandleUpdateCandle(candle);
                    }
                    break;

                case ChartToolbarAction.AddVolumes:
                    // Indicators are picked by a string key handed to HandleAddIndicator
                    // unchanged. A misspelled key still compiles, so a new case must use exactly
                    // the spelling that HandleAddIndicator expects.
                    HandleAddIndicator("Volume");
                    break;

                case ChartToolbarAction.AddMovingAverage:
                    HandleAddIndicator("MovingAverage");
                    break;

                case ChartToolbarAction.AddBollingerBands:
                    HandleAddIndicator("BollingerBands");
                    break;

                case ChartToolbarAction.AddRelativeStrengthIndex:
                    // Some keys are short forms (RSI, CCI, MACD, AMA and so on) while others are
                    // the full name; each string is passed exactly as written.
                    HandleAddIndicator("RSI");
                    break;

                case ChartToolbarAction.AddCommodityChannelIndex:
                    HandleAddIndicator("CCI");
                    break;

                case ChartToolbarAction.AddMACD:
                    HandleAddIndicator("MACD");
                    break;

                case ChartToolbarAction.AddAdaptiveMovingAverage:
                    HandleAddIndicator("AMA");
                    break;

                case ChartToolbarAction.AddADX:
                    HandleAddIndicator("ADX");
                    break;

                case ChartToolbarAction.AddAverageDirectionalMovementIndexWilder:
                    HandleAddIndicator("ADXW");
                    break;

                case ChartToolbarAction.AddParabolicSAR:
                    HandleAddIndicator("SAR");
                    break;

                case ChartToolbarAction.AddWilliamsPercentRange:
                    HandleAddIndicator("WPR");
                    break;

                case ChartToolbarAction.AddVariableIndexDynamicAverage:
                    HandleAddIndicator("VIDYA");
                    break;

                case ChartToolbarAction.AddTripleExponentialMovingAverage:
                    HandleAddIndicator("TEMA");
                    break;

                case ChartToolbarAction.AddTripleExponentialAverage:
                    HandleAddIndicator("TRIX");
                    break;

                case ChartToolbarAction.AddDoubleExponentialMovingAverage:
                    HandleAddIndicator("DEMA");
                    break;

                case ChartToolbarAction.AddEnvelopes:
                    HandleAddIndicator("Envelopes");
                    break;

                case ChartToolbarAction.AddFractalAdaptiveMovingAverage:
                    // The mixed-case key FrAMA is passed as it stands; string keys are compared by
                    // their exact spelling unless HandleAddIndicator says otherwise.
                    HandleAddIndicator("FrAMA");
                    break;

                case ChartToolbarAction.AddIchimokuKinkoHyo:
                    HandleAddIndicator("Ichimoku");
                    break;

                case ChartToolbarAction.AddStandardDeviation:
                    HandleAddIndicator("StdDev");
                    break;

                case ChartToolbarAction.AddAverageTrueRange:
                    HandleAddIndicator("ATR");
                    break;

                case ChartToolbarAction.AddBearsPower:
                    HandleAddIndicator("BearsPower");
                    break;

                case ChartToolbarAction.AddBullsPower:
                    HandleAddIndicator("BullsPower");
                    break;

                case ChartToolbarAction.AddChaikinOscillator:
                    HandleAddIndicator("ChaikinOscillator");
                    break;

                case ChartToolbarAction.AddDeMarker:
                    HandleAddIndicator("DeMarker");
                    break;

                case ChartToolbarAction.AddForceIndex:
                    HandleAddIndicator("ForceIndex");
                    break;

                case ChartToolbarAction.AddMomentum:
                    HandleAddIndicator("Momentum");
                    break;

                case ChartToolbarAction.AddMovingAverageOfOscillator:
                    HandleAddIndicator("OsMA");
                    break;

                case ChartToolbarAction.AddRelativeVigorIndex:
                    HandleAddIndicator("RelativeVigorIndex");
                    break;

                case ChartToolbarAction.AddStochasticOscillator:
                    HandleAddIndicator("Stochastic");
                    break;

                case ChartToolbarAction.AddAccumulationDistribution:
                    HandleAddIndicator("AccumulationDistribution");
                    break;

                case ChartToolbarAction.AddMoneyFlowIndex:
                    HandleAddIndicator("MoneyFlowIndex");
                    break;

                case ChartToolbarAction.AddOnBalanceVolume:
                    HandleAddIndicator("OnBalanceVolume");
                    break;

                case ChartToolbarAction.AddAcceleratorOscillator:
                    HandleAddIndicator("AcceleratorOscillator");
                    break;

                case ChartToolbarAction.AddAlligator:
                    HandleAddIndicator("Alligator");
                    break;

                case ChartToolbarAction.AddAwesomeOscillator:
                    HandleAddIndicator("AwesomeOscillator");
                    break;

                case ChartToolbarAction.AddFractals:
                    HandleAddIndicator("Fractals");
                    break;

                case ChartToolbarAction.AddGatorOscillator:
                    HandleAddIndicator("GatorOscillator");
                    break;

                case ChartToolbarAction.AddMarketFacilitationIndex:
                    HandleAddIndicator("MarketFacilitationIndex");
                    break;

                case ChartToolbarAction.AddRainbowMovingAverage:
                    HandleAddIndicator("RainbowMovingAverage");
                    break;

                case ChartToolbarAction.AddRainbowOscillator:
                    HandleAddIndicator("RainbowOscillator");
                    break;

                case ChartToolbarAction.AddTypicalPrice:
                    HandleAddIndicator("TypicalPrice");
                    break;

                case ChartToolbarAction.AddWeightedClose:
                    HandleAddIndicator("WeightedClose");
                    break;

                case ChartToolbarAction.AddMedianPrice:
                    HandleAddIndicator("MedianPrice");
                    break;

                case ChartToolbarAction.AddPerformanceIndex:
                    HandleAddIndicator("PerformanceIndex");
                    break;

                case ChartToolbarAction.AddVolumeOscillator:
                    HandleAddIndicator("VolumeOscillator");
                    break;

                case ChartToolbarAction.AddKlingerVolumeOscillator:
                    HandleAddIndicator("KlingerVolumeOscillator");
                    break;

                case ChartToolbarAction.AddPriceVolumeTrend:
                    HandleAddIndicator("PriceVolumeTrend");
                    break;

                case ChartToolbarAction.AddTradeVolumeIndex:
                    HandleAddIndicator("TradeVolumeIndex");
                    break;

                case ChartToolbarAction.AddVolumeROC:
                    HandleAddIndicator("VolumeROC");
                    break;

                case ChartToolbarAction.AddPositiveVolumeIndex:
                    HandleAddIndicator("PositiveVolumeIndex");
                    break;

                case ChartToolbarAction.AddNegativeVolumeIndex:
                    HandleAddIndicator("NegativeVolumeIndex");
                    break;

                case ChartToolbarAction.AddEaseOfMovement:
                    HandleAddIndicator("EaseOfMovement");
                    break;

                case ChartToolbarAction.AddMassIndex:
                    HandleAddIndicator("MassIndex");
                    break;

                case ChartToolbarAction.AddDetrendedPriceOscillator:
                    HandleAddIndicator("DetrendedPriceOscillator");
                    break;

                case ChartToolbarAction.AddLinearRegressionForecast:
                    HandleAddIndicator("LinearRegressionForecast");
                    break;

                case ChartToolbarAction.AddLinearRegressionSlope:
                    HandleAddIndicator("LinearRegressionSlope");
                    break;

                case ChartToolbarAction.AddLinearRegressionIntercept:
                    HandleAddIndicator("LinearRegressionIntercept");
                    break;

                case ChartToolbarAction.AddLinearRegressionRSquared:
                    HandleAddIndicator("LinearRegressionRSquared");
                    break;

                case ChartToolbarAction.AddPriceOscillator:
                    HandleAddIndicator("PriceOscillator");
                    break;

                case ChartToolbarAction.AddChandeMomentumOscillator:
                    HandleAddIndicator("ChandeMomentumOscillator");
                    break;

                case ChartToolbarAction.AddChaikinMoneyFlow:
                    HandleAddIndicator("ChaikinMoneyFlow");
                    break;

                case ChartToolbarAction.AddVerticalHorizontalFilter:
                    HandleAddIndicator("VerticalHorizontalFilter");
                    break;

                case ChartToolbarAction.AddComparativeRelativeStrength:
                    HandleAddIndicator("ComparativeRelativeStrength");
                    break;

                case ChartToolbarAction.AddSwingIndex:
                    HandleAddIndicator("SwingIndex");
                    break;

                case ChartToolbarAction.AddAccumulativeSwingIndex:
                    HandleAddIndicator("AccumulativeSwingIndex");
                    break;

                case ChartToolbarAction.AddHighMinusLow:
                    HandleAddIndicator("HighMinusLow");
                    break;

                case ChartToolbarAction.AddHighLowBands:
                    HandleAddIndicator("HighLowBands");
                    break;

                case ChartToolbarAction.AddFractalChaosBands:
                    HandleAddIndicator("FractalChaosBands");
                    break;

                case ChartToolbarAction.AddFractalChaosOscillator:
                    HandleAddIndicator("FractalChaosOscillator");
                    break;

                case ChartToolbarAction.AddStochasticMomentumIndex:
                    HandleAddIndicator("StochasticMomentumIndex");
                    break;

                case ChartToolbarAction.AddUltimateOscillator:
                    HandleAddIndicator("UltimateOscillator");
                    break;

                case ChartToolbarAction.AddVariableMovingAverage:
                    HandleAddIndicator("VariableMovingAverage");
                    break;

                case ChartToolbarAction.AddTimeSeriesMovingAverage:
                    HandleAddIndicator("TimeSeriesMovingAverage");
                    break;

                case ChartToolbarAction.AddTriangularMovingAverage:
                    HandleAddIndicator("TriangularMovingAverage");
                    break;

                case ChartToolbarAction.AddWellesWilderSmoothing:
                    HandleAddIndicator("WellesWilderSmoothing");
                    break;

                case ChartToolbarAction.AddPrimeNumberBands:
                    HandleAddIndicator("PrimeNumberBands");
                    break;

                case ChartToolbarAction.AddPrimeNumberOscillator:
                    HandleAddIndicator("PrimeNumberOscillator");
                    break;

                case ChartToolbarAction.AddHistoricalVolatility:
                    HandleAddIndicator("HistoricalVolatility");
                    break;

                case ChartToolbarAction.AddPriceROC:
                    HandleAddIndicator("PriceROC");
                    break;

                case ChartToolbarAction.AddAroon:
                    HandleAddIndicator("Aroon");
                    break;

                case ChartToolbarAction.AddAroonOscillator:
                    HandleAddIndicator("AroonOscillator");
                    break;

                case ChartToolbarAction.AddChaikinVolatility:
                    HandleAddIndicator("ChaikinVolatility");
                    break;

                case ChartToolbarAction.AddTrueRange:
                    HandleAddIndicator("TrueRange");
                    break;

                case ChartToolbarAction.AddWilliamsAccumulationDistribution:
                    HandleAddIndicator("WilliamsAccumulationDistribution");
                    break;

                case ChartToolbarAction.StickyTick:
                    // Sticky tick and sticky candle share two flags; see their handlers for how
                    // switching one always turns the other off.
                    HandleStickyTick();
                    break;

                case ChartToolbarAction.StickyCandle:
                    HandleStickyCandle();
                    break;

                case ChartToolbarAction.ShiftLeft:
                    // Calls ScrollToEnd, not the ForceScrollToEnd used by the chart-shift and
                    // auto-scroll paths, and changes no flag.
                    HandleShiftLeft();
                    break;

                case ChartToolbarAction.ChartShift:
                    // Check if payload contains a bool (new state) or null (toggle)
                    if (e.Payload is bool newState)
                    {
                        HandleChartShiftSet(newState);
                    }
                    else
                    {
                        HandleChartShift();
                    }
                    break;

                case ChartToolbarAction.AutoScroll:
                    // Check if payload contains a bool (new state) or null (toggle)
                    if (e.Payload is bool autoScrollState)
                    {
                        // A bool payload goes to HandleAutoScrollSet, which returns early when
                        // nothing changes; any other payload toggles through HandleAutoScroll.
                        HandleAutoScrollSet(autoScrollState);
                    }
                    else
                    {
                        HandleAutoScroll();
                    }
                    break;

                case ChartToolbarAction.Refresh:
                    // HandleRefresh returns at once when there is no plot, data service or valid
                    // symbol; otherwise it posts its work to the UI thread.
                    HandleRefresh();
                    break;

                case ChartToolbarAction.Crosshair:
                    HandleCrosshairToggle();
                    break;

                case ChartToolbarAction.OneMinute:
                    // Each timeframe action passes a fixed integer to HandleTimeframeChange. The
                    // integers follow the order of the enum-to-number table below, not the order
                    // of durations shown in the toolbar, so a new timeframe needs a value that
                    // HandleTimeframeChange recognises.
                    HandleTimeframeChange(1);
                    break;
                case ChartToolbarAction.FiveMinutes:
                    HandleTimeframeChange(2);
                    break;
                case ChartToolbarAction.FifteenMinutes:
                    HandleTimeframeChange(3);
                    break;
                case ChartToolbarAction.ThirtyMinutes:
                    HandleTimeframeChange(4);
                    break;
                case ChartToolbarAction.OneHour:
                    HandleTimeframeChange(5);
                    break;
                case ChartToolbarAction.FourHours:
                    HandleTimeframeChange(6);
                    break;
                case ChartToolbarAction.Daily:
                    HandleTimeframeChange(7);
                    break;
                case ChartToolbarAction.Weekly:
                    HandleTimeframeChange(8);
                    break;
                case ChartToolbarAction.Monthly:
                    HandleTimeframeChange(9);
                    break;
                case ChartToolbarAction.TwoMinutes:
                    HandleTimeframeChange(10);
                    break;
                case ChartToolbarAction.ThreeMinutes:
                    HandleTimeframeChange(11);
                    break;
                case ChartToolbarAction.FourMinutes:
                    HandleTimeframeChange(12);
                    break;
                case ChartToolbarAction.SixMinutes:
                    HandleTimeframeChange(13);
                    break;
                case ChartToolbarAction.TenMinutes:
                    HandleTimeframeChange(14);
                    break;
                case ChartToolbarAction.TwelveMinutes:
                    HandleTimeframeChange(15);
                    break;
                case ChartToolbarAction.TwentyMinutes:
                    HandleTimeframeChange(16);
                    break;
                case ChartToolbarAction.TwoHours:
                    HandleTimeframeChange(17);
                    break;
                case ChartToolbarAction.ThreeHours:
                    HandleTimeframeChange(18);
                    break;
                case ChartToolbarAction.SixHours:
                    HandleTimeframeChange(19);
                    break;
                case ChartToolbarAction.EightHours:
                    HandleTimeframeChange(20);
                    break;
                case ChartToolbarAction.TwelveHours:
                    HandleTimeframeChange(21);
                    break;
                case ChartToolbarAction.FifteenHours:
                    HandleTimeframeChange(22);
                    break;
                case ChartToolbarAction.TwentyHours:
                    HandleTimeframeChange(23);
                    break;

                // Chart Type Actions
                case ChartToolbarAction.BarChart:
                    // Chart type actions map one-to-one onto ChartDisplayType values; the
                    // rendering change itself is done by HandleChartTypeChange.
                    HandleChartTypeChange(ChartDisplayType.Bar);
                    break;
                case ChartToolbarAction.CandlestickChart:
                    HandleChartTypeChange(ChartDisplayType.Candlestick);
                    break;
                case ChartToolbarAction.LineChart:
                    HandleChartTypeChange(ChartDisplayType.Line);
                    break;
                case ChartToolbarAction.AreaChart:
                    HandleChartTypeChange(ChartDisplayType.Area);
                    break;
                case ChartToolbarAction.HeikinAshiChart:
                    HandleChartTypeChange(ChartDisplayType.HeikinAshi);
                    break;
            }
        }

        /// <summary>
        /// Keeps three things in step on every call: the handler manager's active handler,
        /// CurrentDrawingMode, and the bridge's drawing mode. OnDrawingModeChanged fires last, so
        /// listeners always see the final mode. Example: current TrendLine, press Ray, so
        /// ActivateMode(Ray) runs and the bridge and event get Ray. Press Ray again, so
        /// DeactivateAll runs and the bridge and event get None.
        /// </summary>
        private void ToggleDrawingMode(DrawingMode mode)
        {
            // Console trace of the requested and current mode, printed before any change.
            System.Console.WriteLine($"🔄 ToggleDrawingMode: {mode} (current: {CurrentDrawingMode})");
            
            if (CurrentDrawingMode == mode)
            {
                // Deactivate current mode
                _handlerManager.DeactivateAll();
                // Handlers are deactivated before the mode property is reset, and the bridge is
                // updated from the new value after this branch.
                CurrentDrawingMode = DrawingMode.None;
                System.Console.WriteLine($"   → Deactivated, now: {CurrentDrawingMode}");
            }
            else
            {
                // Activate new mode
                _handlerManager.ActivateMode(mode);
                // The mode property is set after ActivateMode, so the bridge call that follows
                // gets the newly chosen mode.
                CurrentDrawingMode = mode;
                System.Console.WriteLine($"   → Activated, now: {CurrentDrawingMode}");
            }
            
            // Also set the drawing mode on ScottPlot's DrawingManager
            _bridge.SetDrawingMode(CurrentDrawingMode);
            
            // Notify that drawing mode changed (for status bar update)
            OnDrawingModeChanged?.Invoke(CurrentDrawingMode);
        }

        private void HandleMouseMode()
        {
            // Same steps as ResetToMouseMode, kept private for the toolbar Mouse action.
            _handlerManager.DeactivateAll();
            CurrentDrawingMode = DrawingMode.None;
            
            // Set drawing mode to None (hand/pan mode)
            _bridge.SetDrawingMode(DrawingMode.None);
            
            // Notify that drawing mode changed (for status bar update)
            OnDrawingModeChanged?.Invoke(CurrentDrawingMode);
        }

        /// <summary>
        /// Reset chart to mouse/hand mode (for pan and zoom)
        /// This is called after a drawing is placed (unless KeepDrawing is enabled)
        /// </summary>
        public void ResetToMouseMode()
        {
            // Public entry point for other code to return to None. It runs the same sequence as
            // HandleMouseMode, and the event still fires even if the mode was already None.
            _handlerManager.DeactivateAll();
            CurrentDrawingMode = DrawingMode.None;
            
            // Set drawing mode to None (hand/pan mode)
            _bridge.SetDrawingMode(DrawingMode.None);
            
            // Notify that drawing mode changed (for status bar update)
            OnDrawingModeChanged?.Invoke(CurrentDrawingMode);
        }

        private void HandlePlus()
        {
            // Plus mode is handled by showing context menu
        }

        private void HandleNewPosition()
        {
            // Without a valid symbol id no window opens and nothing is logged.
            if (!CurrentSymbolId.IsValid)
                return;

            // When CurrentSymbol is null or empty, the name is built from the id, giving Symbol_
            // followed by the id's string form.
            var symbolName = string.IsNullOrEmpty(CurrentSymbol) ? $"Symbol_{CurrentSymbolId}" : CurrentSymbol;
            
            // Get current bid and ask prices from chart data
            double currentBidPrice = 0;
            double currentAskPrice = 0;
            
            // Try to get from current chart data
            if (_currentChartData != null && _currentChartData.Count > 0)
            {
                // Takes the last element as the newest candle; HandleRefresh keeps this list
                // ordered by Time before storing it.
                var latestCandle = _currentChartData[_currentChartData.Count - 1];
                // Use close price as both bid and ask
                currentBidPrice = latestCandle.Close;
                // Both sides take the close, so the window opens with zero spread: a last close of
                // 1.2345 gives Bid 1.2345 and Ask 1.2345.
                currentAskPrice = latestCandle.Close;
            }
            
            // If no chart data, skip opening the trade window
            if (currentBidPrice <= 0 || currentAskPrice <= 0)
            {
                // Covers both an empty or null candle list (prices stay 0) and a close of zero or
                // below; in either case no window is opened.
                System.Diagnostics.Debug.WriteLine("[HandleNewPosition] No price data available, skipping window");
                return;
            }

            System.Diagnostics.Debug.WriteLine($"[HandleNewPosition] Opening new trade window for {symbolName}, Bid={currentBidPrice}, Ask={currentAskPrice}");

            // Show new trade window using the existing shared window infrastructure
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // The name and prices are locals captured now, so candle updates that arrive
                    // before the posted lambda runs do not change them. CurrentSymbolId, though,
                    // is read when the lambda runs.
                    GARVARIA.UI.Services.TradingWindowManager.Instance.ShowNewTradeWindow(
                        symbolName,
                        CurrentSymbolId,
                        currentBidPrice,
                        currentAskPrice);
                    
                    System.Diagnostics.Debug.WriteLine($"[HandleNewPosition] Trade window opened for {symbolName}");
                }
                catch (Exception ex)
                {
                    // An error while opening the window is only written to debug output; the
                    // toolbar action still counts as handled.
                    System.Diagnostics.Debug.WriteLine($"[HandleNewPosition] Error opening trade window: {ex.Message}");
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Takes the same steps as HandleNewPosition, including the close-based bid and ask and the
        /// zero-price check, and opens the same new trade window.
        /// </summary>
        private void HandleNewOrder()
        {
            if (!CurrentSymbolId.IsValid)
                return;

            var symbolName = string.IsNullOrEmpty(CurrentSymbol) ? $"Symbol_{CurrentSymbolId}" : CurrentSymbol;
            
            // Get current bid and ask prices from chart data
            double currentBidPrice = 0;
            double currentAskPrice = 0;
            
            // Try to get from current chart data
            if (_currentChartData != null && _currentChartData.Count > 0)
            {
                // Same newest-candle rule as for a new position: the last element of
                // _currentChartData.
                var latestCandle = _currentChartData[_currentChartData.Count - 1];
                // Use close price as both bid and ask
                currentBidPrice = latestCandle.Close;
                currentAskPrice = latestCandle.Close;
            }
            
            // If no chart data, skip opening the trade window
            if (currentBidPrice <= 0 || currentAskPrice <= 0)
            {
                System.Diagnostics.Debug.WriteLine("[HandleNewOrder] No price data available, skipping window");
                return;
            }

            System.Diagnostics.Debug.WriteLine($"[HandleNewOrder] Opening new trade window for {symbolName}, Bid={currentBidPrice}, Ask={currentAskPrice}");

            // Show new trade window using the existing shared window infrastructure
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // The same window call as for a new position, posted to the UI thread with
                    // Normal priority.
                    GARVARIA.UI.Services.TradingWindowManager.Instance.ShowNewTradeWindow(
                        symbolName,
                        CurrentSymbolId,
                        currentBidPrice,
                        currentAskPrice);
                    
                    System.Diagnostics.Debug.WriteLine($"[HandleNewOrder] Trade window opened for {symbolName}");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[HandleNewOrder] Error opening trade window: {ex.Message}");
                }
            }, DispatcherPriority.Normal);
        }

        private void HandleRemoveReadings()
        {
            // The plot null check happens here, before posting; inside the lambda _avaPlot is used
            // without checking it again.
            if (_avaPlot == null) return;

            // All work is posted, so the clear happens after this method returns and after work
            // already queued on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Unlike ClearDrawings, nothing is filtered by IsLocked: every drawing object
                    // and every selectable drawing is removed.
                    lock (_avaPlot.Plot.Sync)
                    {
                        _selectionManager?.DeselectAll(_avaPlot);
                        
                        // ToList gives a snapshot so Remove calls cannot disturb the loop; the
                        // collection is cleared in one step afterwards.
                        foreach (var drawing in DrawingObjects.ToList())
                        {
                            drawing.Remove(_avaPlot);
                        }
                        DrawingObjects.Clear();
                        
                        foreach (var drawing in SelectableDrawings.ToList())
                        {
                            drawing.Remove(_avaPlot);
                        }
                        // SelectableDrawings is emptied the same way, after each drawing has taken
                        // itself off the plot.
                        SelectableDrawings.Clear();
                        
                        if (_indicatorRenderer != null)
                        {
                            // The renderer clears indicator plottables from the plot, while the
                            // manager below clears its own indicator list; both run while the lock
                            // is still held.
                            _indicatorRenderer.ClearAll(_avaPlot.Plot);
                        }
                        
                        if (_indicatorManager != null)
                        {
                            _indicatorManager.ClearAll();
                        }
                    }
                    
                    // Oscillator panes are reset outside the lock, after the main plot's contents
                    // are gone.
                    _oscillatorPaneManager?.ClearAndResetAllPanes();
                    
                    // Request throttled render update
                    _renderCoalescer?.RequestUpdate();
                    // Besides the coalesced request, Refresh is called directly so the empty chart
                    // shows without waiting for the coalescer.
                    _avaPlot?.Refresh();
                    // Both the emptied drawing set and the emptied indicator set are persisted, so
                    // removed items do not come back on reload.
                    SaveDrawings();
                    QueueIndicatorSave();
                    // The bridge is told about the change with a text message rather than the
                    // anonymous state object the sticky and scroll handlers send.
                    _bridge.NotifyChartState(ChartState.ModeChanged, "All analysis tools removed");
                }
                catch (Exception ex)
                {
                    // Any failure inside the posted work is only written to debug output; a
                    // partial clear is left as it is.
                    System.Diagnostics.Debug.WriteLine($"[HandleRemoveReadings] Error: {ex.Message}");
                }
            });
        }

        private void HandleAppearanceToggle()
        {
            // Flips the controller's own flag first, so OnAppearanceChanged handlers read the new
            // value.
            _isModeEnabled = !_isModeEnabled;
            
            // Update chart appearance (colors, styles, etc.)
            OnAppearanceChanged?.Invoke();
            
            // Request throttled render update
            _renderCoalescer?.RequestUpdate();

            // Also toggle the application theme
            try
            {
                // Any exception from the theme service is swallowed, so the chart appearance
                // change stands even if the application theme does not switch.
                GARVARIA.Infrastructure.Services.ThemeService.Instance.ToggleTheme();
            }
            catch (Exception)
            {
            }
        }

        private void HandleRefresh()
        {
            if (_avaPlot == null || _chartDataService == null)
            {
                return;
            }

            // IMPORTANT: Don't change symbol - we need to use the currently open chart's symbol
            // If symbol is empty, we can't refresh properly
            if (string.IsNullOrEmpty(CurrentSymbol) || !CurrentSymbolId.IsValid)
            {
                // Without a symbol name and a valid id the refresh is skipped, leaving the chart
                // as it is.
                return;
            }

            // Async background refresh: fetch new candles without resetting view or clearing plot
            // Symbol is already set when the chart opened - don't change it
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // Symbol, id and period are copied before the first await so the result can be
                    // checked against the chart's state after the awaits.
                    var symbol = CurrentSymbol;
                    var symbolId = CurrentSymbolId;
                    var period = CurrentPeriod;

                    System.Diagnostics.Debug.WriteLine($"[Refresh] Starting background refresh for {symbol} (SymbolId={symbolId}, Period={CurrentPeriod}) - NOT changing symbol");

                    // IMPORTANT: Query database FIRST to get newly added candles (CandleProcessor adds new candles immediately)
                    // This ensures newly added candles (like candle #10) are included even if within 2-day window
                    // CandleProcessor now adds new candles immediately when they don't exist, so they're in the database right away
                    List<OHLCData>? dbRecentCandles = null;
                    try
                    {
                        // Query last 10 candles from database (includes newly added candle #10)
                        var dataService = (CandleCacheService)App.Services!.GetService(typeof(CandleCacheService))!;
                        // Asks the candle cache service for the ten most recent stored candles for
                        // this symbol and period.
                        var recentCandles = await dataService.LoadLastCandlesAsync(symbolId, CurrentPeriod, 10);
                        
                        // Check if we got the newly added candle from database
                        if (_currentChartData != null && _currentChartData.Count > 0)
                        {
                            // Keeps only candles strictly newer than the newest candle already
                            // shown. Example: chart newest 10:05, cache returns 10:04, 10:05,
                            // 10:06, so only 10:06 is kept. With an empty chart dbRecentCandles
                            // stays null and the cache result is not used.
                            dbRecentCandles = recentCandles.Where(db => db.Time > _currentChartData.Max(c => c.Time)).ToList();
                            if (dbRecentCandles.Any())
                            {
                                // Sorted by time so the First and Last in the log lines below are
                                // the oldest and newest new candles.
                                dbRecentCandles = dbRecentCandles.OrderBy(c => c.Time).ToList();
                                System.Diagnostics.Debug.WriteLine($"[Refresh] ⚡ Found {dbRecentCandles.Count} NEW candle(s) in database (including newly added candles) for {symbol}");
                                System.Diagnostics.Debug.WriteLine($"[Refresh] First DB candle: {dbRecentCandles.First().Time}, Last DB candle: {dbRecentCandles.Last().Time}");
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"[Refresh] No new candles in database from CandleProcessor for {symbol}");
                            }
                        }
                    }
                    catch (Exception dbEx)
                    {
                        // On failure dbRecentCandles stays null and the refresh carries on with
                        // the data service's candles alone.
                        System.Diagnostics.Debug.WriteLine($"[Refresh] Database query failed: {dbEx.Message}, using C# SDK");
                    }

                    // Fetch recent data from C# SDK (last 5 days)
                    var newCandles = await _chartDataService!.RefreshRecentCandlesAsync(symbol, symbolId, CurrentPeriod);

                    // The chart may have switched symbol or timeframe while the awaits ran.
                    if (symbol != CurrentSymbol || !Equals(symbolId, CurrentSymbolId) || !Equals(period, CurrentPeriod))
                    {
                        // If the symbol, id or period changed while the awaits ran, the fetched
                        // candles are dropped so they are not drawn onto the wrong chart; nothing
                        // is loaded or stored.
                        return;
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"[Refresh] Fetched {newCandles.Count} candles from SDK, updating existing chart (preserving zoom/scroll)");
                    
                    // Merge database candles with SDK candles (remove duplicates)
                    if (dbRecentCandles != null && dbRecentCandles.Any())
                    {
                        // Combine and sort, prioritizing database candles for newly added ones
                        var mergedCandles = new List<OHLCData>();
                        // Timestamps decide duplicates, and cache candles go in first, so on a
                        // clash the cache candle wins. Example: cache has 10:06, data service has
                        // 10:05 and 10:06, so the result is 10:05 from the service and 10:06 from
                        // the cache.
                        var allTimestamps = new HashSet<DateTime>();
                        
                        // Add database candles first (prioritize newly added candles)
                        foreach (var dbCandle in dbRecentCandles)
                        {
                            mergedCandles.Add(dbCandle);
                            allTimestamps.Add(dbCandle.Time);
                        }
                        
                        // Add SDK candles that aren't in database
                        foreach (var sdkCandle in newCandles)
                        {
                            // A data service candle is added only if no candle with the same Time
                            // is already present, which also drops duplicate times within the
                            // service's own list.
                            if (!allTimestamps.Contains(sdkCandle.Time))
                            {
                                mergedCandles.Add(sdkCandle);
                                allTimestamps.Add(sdkCandle.Time);
                            }
                        }
                        
                        // The merged list is sorted by Time before it replaces newCandles.
                        mergedCandles = mergedCandles.OrderBy(c => c.Time).ToList();
                        System.Diagnostics.Debug.WriteLine($"[Refresh] Merged {dbRecentCandles.Count} DB + {newCandles.Count} SDK = {mergedCandles.Count} total candles");
                        newCandles = mergedCandles;
                    }
                    
                    // Older candles already on the chart are kept in front of the refreshed window.
                    if (_currentChartData != null && _currentChartData.Count > 0)
                    {
                        // The earliest refreshed time splits old from new. If the refresh returned
                        // nothing, MaxValue keeps every candle already on the chart.
                        var firstNewTime = newCandles.Count > 0 ? newCandles.Min(c => c.Time) : DateTime.MaxValue;
                        // Chart candles older than the refreshed window are put in front and
                        // everything is sorted by Time. Example: chart holds 09:00 to 10:05 and
                        // the refreshed window starts at 10:00, so chart candles before 10:00 are
                        // kept and those from 10:00 on are replaced.
                        newCandles = _currentChartData.Where(c => c.Time < firstNewTime).Concat(newCandles).OrderBy(c => c.Time).ToList();
                    }

                    // CRITICAL: Pass tab ID to ensure data is loaded into the correct chart instance
                    // This prevents data mixing between different chart tabs/instances
                    var chartTabId = Id.ToString(); // Use the chart's GUID as tab ID
                    // The chart's Id is passed as the tab id with resetChart set to false, so the
                    // data service loads into this chart instance without a full reset.
                    _chartDataService!.LoadChartDataToPlot(_avaPlot, newCandles, CurrentPeriod, resetChart: false, tabId: chartTabId);

                    // Stored after the plot load; zoom reset, the new position and order windows
                    // and the next refresh all read this list.
                    _currentChartData = newCandles;
                    
                    // Update indicator values when chart data refreshes
                    if (_indicatorManager != null && newCandles != null && newCandles.Count > 0)
                    {
                        // Check if symbol changed - if so, clear indicators first
                        var lastSymbol = _indicatorManager.GetLastSymbol();
                        // If the indicator manager last saw a different symbol, its indicators are
                        // cleared and the new symbol recorded before any values are recomputed.
                        if (!string.IsNullOrEmpty(symbol) && lastSymbol != symbol)
                        {
                            _indicatorManager.ClearAll();
                            _indicatorManager.SetLastSymbol(symbol);
                        }
                        // Indicators are recomputed over the whole merged candle list, not just
                        // the new candles.
                        _indicatorManager.UpdateAllIndicators(newCandles);
                        _renderCoalescer?.RequestUpdate();
                    }

                    // A render is requested whether or not indicators were updated; when they
                    // were, this is the second request in the same pass.
                    _renderCoalescer?.RequestUpdate();
                }
                catch (Exception ex)
                {
                    // Refresh errors go to the console; the chart keeps whatever data it had
                    // before the failure.
                    System.Console.WriteLine($"Background refresh failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The sticky tick flag flips and the sticky candle flag is always set to false, whichever
        /// way tick went. Example: both off, press tick, so tick is on and candle is off. Press
        /// tick again, so both are off.
        /// </summary>
        private void HandleStickyTick()
        {
            _stickyTickEnabled = !_stickyTickEnabled;
            // Disable sticky candle when tick is enabled (they're mutually exclusive)
            _stickyCandleEnabled = false;
            // The anonymous object with Mode and Enabled is what bridge listeners receive; the
            // same shape is used for StickyCandle, ChartShift and AutoScroll.
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Mode = "StickyTick", Enabled = _stickyTickEnabled });
        }

        private void HandleStickyCandle()
        {
            // Mirror of sticky tick: the candle flag flips and the tick flag is always cleared, so
            // at most one of the two is ever on after either handler runs.
            _stickyCandleEnabled = !_stickyCandleEnabled;
            // Disable sticky tick when candle is enabled (they're mutually exclusive)
            _stickyTickEnabled = false;
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Mode = "StickyCandle", Enabled = _stickyCandleEnabled });
        }

        private void HandleShiftLeft()
        {
            // Moves the view to the last candle through ScrollToEnd and leaves the shift and
            // auto-scroll flags unchanged.
            ScrollToEnd();
        }

        /// <summary>
        /// Toggle form of chart shift, used when the payload is not a bool. The flag changes first,
        /// ApplyChartShift reads the new value, and only turning it on forces a scroll to the end.
        /// </summary>
        private void HandleChartShift()
        {
            // Toggle chart shift (maintain view when new candles arrive)
            IsChartShiftEnabled = !IsChartShiftEnabled;
            
            // Apply chart shift immediately
            ApplyChartShift();
            
            // If enabling, also scroll to end to ensure we're showing the latest candle
            if (IsChartShiftEnabled)
            {
                // Runs only when the toggle turned shift on; turning it off leaves the view where
                // ApplyChartShift put it.
                ForceScrollToEnd();
            }
            
            // The new state is sent even when shift was turned off, so listeners see both
            // directions.
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Mode = "ChartShift", Enabled = IsChartShiftEnabled });
        }

        private void HandleAutoScroll()
        {
            // Toggle form, used when the payload is not a bool; unlike HandleAutoScrollSet it
            // always changes the state and always notifies.
            IsAutoScrollEnabled = !IsAutoScrollEnabled;
            
            // If enabling auto scroll, immediately scroll to end
            if (IsAutoScrollEnabled)
            {
                // Only turning auto scroll on moves the view; turning it off leaves the current
                // scroll position.
                ForceScrollToEnd();
            }
            
            // Notifies with the Mode and Enabled object so listeners can match their state to the
            // chart.
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Mode = "AutoScroll", Enabled = IsAutoScrollEnabled });
        }

        /// <summary>
        /// Handles AutoScroll action with explicit state from toolbar (not toggle).
        /// This prevents the toolbar from toggling the state back.
        /// </summary>
        private void HandleAutoScrollSet(bool enabled)
        {
            // When the state already matches, the method returns before notifying, so a set
            // request that echoes the chart's own notification does not start another round.
            if (IsAutoScrollEnabled == enabled)
            {
                // Already in the desired state, no change needed
                return;
            }

            // Set directly rather than flipped, so repeating the same request cannot invert the
            // state.
            IsAutoScrollEnabled = enabled;
            // CurrentTabId in the trace identifies which chart changed, since this action also
            // reaches charts that are not active.
            System.Console.WriteLine($"📜 AutoScroll SET to: {(IsAutoScrollEnabled ? "ENABLED" : "DISABLED")} (chart: {CurrentTabId})");

            // If enabling auto scroll, immediately scroll to end
            if (IsAutoScrollEnabled)
            {
                // Turning auto scroll on forces the view to the last candle right away, as the
                // toggle form does.
                ForceScrollToEnd();
            }

            // Sent only after a real change, because unchanged requests returned earlier.
            _bridge.NotifyChartState(ChartState.ModeChanged, new { Mode = "AutoScroll", Enabled = IsAutoScrollEnabled });
        }
    }
}
