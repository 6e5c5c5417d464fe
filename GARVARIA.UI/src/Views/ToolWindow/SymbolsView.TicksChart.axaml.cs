/*
 * Draws and manages a live bid/ask tick chart for one symbol on a ScottPlot plot. It also handles
 * the chart's toolbar buttons and the trading card Buy/Sell buttons. RefreshTicksChart copies the
 * shared tick lists under a data lock, then rebuilds the plot under the plot's own Sync lock. That
 * rebuild redraws the two line series, the dotted price ladder, a rolling five-minute time axis
 * and the mouse crosshair. After each render, the bid and ask price labels are placed on the right
 * edge of the plot area. Toggle fields hold the toolbar states, and both each refresh and the
 * toolbar handlers read them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using ScottPlot.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Shapes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    // Ticks Chart related fields
    private readonly List<DateTime> _ticksTimes = new();
    /// <summary>
    /// The time, bid and ask lists are parallel, so index i in each describes one tick. In the code
    /// shown they are only read and cleared while holding _ticksDataLock.
    /// </summary>
    private readonly List<double> _ticksBidPrices = new();
    private readonly List<double> _ticksAskPrices = new();
    /// <summary>
    /// Always taken inside plt.Sync in RefreshTicksChart. The order is plot lock first, data lock
    /// second.
    /// </summary>
    private readonly object _ticksDataLock = new();
    private bool _ticksChartInitialized;
    private Scatter? _ticksBidScatter;
    private Scatter? _ticksAskScatter;
    private string? _ticksCurrentSymbol;
    private double _ticksCurrentBid;
    private double _ticksCurrentAsk;
    /// <summary>
    /// Standard .NET fixed-point format with five decimals. It is used for the spread label, the
    /// right-axis ticks, the crosshair price and the bid/ask labels.
    /// </summary>
    private string _ticksPriceFormat = "F5";
    /// <summary>
    /// Spacing of the current ladder lines. UpdateTicksLadder replaces it only when the list is
    /// null or the new step differs from it by more than the new step.
    /// </summary>
    private double _ticksLadderStep;
    private double _ticksLadderBase;
    /// <summary>
    /// Null means the ladder has no lines yet. The next UpdateTicksLadder then recomputes the step
    /// from scratch.
    /// </summary>
    private List<HorizontalLine>? _ticksLadderLines;
    private VerticalLine? _ticksVCross;
    private HorizontalLine? _ticksHCross;
    private Text? _ticksXTracker;
    private Text? _ticksYTracker;
    /// <summary>
    /// Last pointer position in control pixels. Refreshes reuse it so the crosshair follows the
    /// axes as they scroll.
    /// </summary>
    private bool _ticksHasMouse;
    private double _ticksLastMouseX;
    private double _ticksLastMouseY;
    private bool _ticksActiveWindowSubscribed;
    private bool _tradingPanelActive;

    // Toggle states
    private bool _ticksShowAskLine = true;
    /// <summary>
    /// Crosshairs start off, so UpdateTicksCrosshair shows nothing until the toolbar toggle turns
    /// them on.
    /// </summary>
    private bool _ticksShowCrosshairs = false;
    private bool _ticksShowGrids = true;

    // ViewModel reference
    private SymbolsViewModel? _viewModel;
    /// <summary>
    /// CleanupTicksChart invokes this once, then nulls it.
    /// </summary>
    private Action? _ticksUnsubscribe;

    #region Ticks Chart

    /// <summary>
    /// Refreshes the Ticks Chart with latest bid/ask price data.
    /// </summary>
    private void RefreshTicksChart()
    {
        // The whole refresh is skipped when the plot control does not exist.
        if (TicksChartPlot == null) return;

        var plt = TicksChartPlot.Plot;
        // The plot lock is held for the whole rebuild so no render sees a half-removed set of
        // plottables.
        lock (plt.Sync)
        {
            // Grab data snapshot under data lock
            List<DateTime> times;
            List<double> bids, asks;
            lock (_ticksDataLock)
            {
                // With no ticks, the method returns from inside both locks and never reaches the
                // Refresh call, so the plot keeps its last image.
                if (_ticksBidPrices.Count == 0) return;
                // Copies are taken so the plotting below works on a fixed snapshot while the data
                // lock is released.
                times = new List<DateTime>(_ticksTimes);
                bids = new List<double>(_ticksBidPrices);
                asks = new List<double>(_ticksAskPrices);
            }

            // Trim to consistent length
            var count = Math.Min(times.Count, Math.Min(bids.Count, asks.Count));
            // Only the first count entries are plotted, so the three arrays always match in
            // length.
            if (count == 0) return;

            var xs = new double[count];
            var bidYs = new double[count];
            var askYs = new double[count];
            for (int i = 0; i < count; i++)
            {
                // Times become OLE Automation dates (days as doubles), which is the X unit used by
                // every plottable here.
                xs[i] = times[i].ToOADate();
                bidYs[i] = bids[i];
                askYs[i] = asks[i];
            }

            // Current values
            var currentBid = bidYs[^1];
            var currentAsk = askYs[^1];
            // Spread comes from the newest tick only. It is also the minimum Y range and the input
            // to the ladder step.
            var spread = Math.Abs(currentAsk - currentBid);

            // Smart Y-axis: +/-15% padding around data range
            var dataYMin = double.MaxValue;
            var dataYMax = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                if (bidYs[i] < dataYMin) dataYMin = bidYs[i];
                if (bidYs[i] > dataYMax) dataYMax = bidYs[i];
                if (askYs[i] < dataYMin) dataYMin = askYs[i];
                if (askYs[i] > dataYMax) dataYMax = askYs[i];
            }
            var yRange = dataYMax - dataYMin;
            // A flat series is widened to at least one spread. If spread is also 0, the range
            // stays 0 and the fitted min equals the max.
            if (yRange < spread * 1.0) yRange = spread * 1.0;
            // Example: data from 1.1000 to 1.1042 gives a range of 0.0042 and padding of 0.00063.
            // The fitted limits are then 1.09937 and 1.10483.
            var padding = yRange * 0.15;
            var fittedYMin = dataYMin - padding;
            var fittedYMax = dataYMax + padding;

            // Update ladder with fitted limits
            UpdateTicksLadder(plt, currentBid, currentAsk, spread, fittedYMin, fittedYMax);

            // Remove old scatters
            if (_ticksBidScatter != null) plt.Remove(_ticksBidScatter);
            if (_ticksAskScatter != null) plt.Remove(_ticksAskScatter);

            var isDark = ThemeService.Instance.IsDarkMode;
            var bidColor = isDark ? Colors.DodgerBlue : new Color(0, 0, 255);
            var askColor = isDark ? Colors.OrangeRed : new Color(255, 0, 0);

            _ticksBidScatter = plt.Add.Scatter(xs, bidYs);
            _ticksBidScatter.Axes.XAxis = plt.Axes.Bottom;
            // Every plottable is bound to the bottom and right axes. Pixel and coordinate
            // conversions elsewhere use the same pair.
            _ticksBidScatter.Axes.YAxis = plt.Axes.Right;
            _ticksBidScatter.Color = bidColor;
            _ticksBidScatter.LineWidth = 1f;
            _ticksBidScatter.MarkerSize = 0f;
            _ticksBidScatter.LinePattern = LinePattern.Solid;

            _ticksAskScatter = plt.Add.Scatter(xs, askYs);
            _ticksAskScatter.Axes.XAxis = plt.Axes.Bottom;
            _ticksAskScatter.Axes.YAxis = plt.Axes.Right;
            _ticksAskScatter.Color = askColor;
            _ticksAskScatter.LineWidth = 1f;
            _ticksAskScatter.MarkerSize = 0f;
            _ticksAskScatter.LinePattern = LinePattern.Solid;
            // Only the ask line follows the toolbar toggle. The bid line is always drawn.
            _ticksAskScatter.IsVisible = _ticksShowAskLine;

            // Rolling 5-minute X axis window
            var now = times[^1];
            var xMax = now.ToOADate();
            // The X window always ends at the newest tick time, not the clock. Ticks older than
            // 300 seconds scroll off the left.
            var xMin = now.AddSeconds(-300).ToOADate();
            plt.Axes.SetLimitsX(xMin, xMax);

            // Custom timestamps
            const int timestampCount = 7;
            var timeSpan = 300.0;
            // Seven intervals give eight labels about 42.9 s apart, for example 10:00:00, 10:00:43
            // and 10:01:26. Because the labels show only HH:mm, neighbouring labels can repeat a
            // minute.
            var timeInterval = timeSpan / timestampCount;
            var customTicks = new List<Tick>();
            for (int i = 0; i <= timestampCount; i++)
            {
                var dt = now.AddSeconds(-300.0 + i * timeInterval);
                customTicks.Add(new Tick(dt.ToOADate(), dt.ToString("HH:mm")));
            }
            plt.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(customTicks.ToArray());

            // Spread display
            Dispatcher.UIThread.Post(() =>
            {
                if (TicksSpreadLabel != null)
                {
                    TicksSpreadLabel.Text = spread.ToString(_ticksPriceFormat);
                }
            });

            // Update crosshairs
            EnsureTicksCrosshair(plt);
            if (_ticksHasMouse)
            {
                // The stored pixel position is converted again against the new axis limits, so the
                // crosshair shows the price and time now under the pointer.
                var mouseCoords = plt.GetCoordinates((float)_ticksLastMouseX, (float)_ticksLastMouseY, plt.Axes.Bottom, plt.Axes.Right);
                UpdateTicksCrosshair(plt, mouseCoords.X, mouseCoords.Y);
            }

            // Hide default title
            plt.Title("");
        }

        // Refresh is called after the plot lock has been released.
        TicksChartPlot.Refresh();
    }

    /// <summary>
    /// Updates the TradingView-style horizontal price ladder.
    /// </summary>
    private void UpdateTicksLadder(ScottPlot.Plot plt, double bid, double ask, double spread, double fittedYMin, double fittedYMax)
    {
        // yRange here includes the 15% padding on both sides.
        var yRange = fittedYMax - fittedYMin;
        var desiredStep = DetermineTicksLadderStep(spread, yRange);

        // Remove old ladder lines
        if (_ticksLadderLines == null || Math.Abs(_ticksLadderStep - desiredStep) > desiredStep * 1.0)
        {
            _ticksLadderStep = desiredStep;
            if (_ticksLadderLines != null)
            {
                foreach (var line in _ticksLadderLines)
                    plt.Remove(line);
            }
            _ticksLadderLines = new List<HorizontalLine>();
        }

        // Find nearest grid-aligned base
        var mid = (fittedYMin + fittedYMax) / 2.0;
        // The ladder base is the middle of the view, snapped to a multiple of the step. For
        // example, a mid of 1.10210 with a step of 0.0004 gives a base of 1.1020.
        _ticksLadderBase = Math.Round(mid / _ticksLadderStep) * _ticksLadderStep;

        // Remove old lines
        foreach (var line in _ticksLadderLines)
            plt.Remove(line);
        _ticksLadderLines.Clear();

        // Add ladder levels
        var isDark = ThemeService.Instance.IsDarkMode;
        var ladderColor = isDark ? Colors.Gray.WithAlpha(0.15) : Colors.Gray.WithAlpha(0.08);

        // countUp is the number of steps from the base down to the fitted minimum. countDown is
        // the number of steps up to the fitted maximum.
        var countUp = (int)Math.Ceiling((_ticksLadderBase - fittedYMin) / _ticksLadderStep);
        var countDown = (int)Math.Ceiling((fittedYMax - _ticksLadderBase) / _ticksLadderStep);

        // One extra step on each side, together with the range check below, keeps lines within one
        // step beyond the visible limits.
        for (int i = -countUp - 1; i <= countDown + 1; i++)
        {
            var price = _ticksLadderBase + i * _ticksLadderStep;
            if (price < fittedYMin - _ticksLadderStep || price > fittedYMax + _ticksLadderStep)
                continue;

            var line = plt.Add.HorizontalLine(price);
            line.Axes.XAxis = plt.Axes.Bottom;
            line.Axes.YAxis = plt.Axes.Right;
            line.Color = ladderColor;
            line.LineWidth = 0.5f;
            line.LinePattern = LinePattern.Dotted;
            // New lines follow the grid toggle, so a hidden grid stays hidden across refreshes.
            line.IsVisible = _ticksShowGrids;
            _ticksLadderLines.Add(line);
        }

        // The Y limits are set after the ladder is built, on the right axis only.
        plt.Axes.SetLimitsY(fittedYMin, fittedYMax, plt.Axes.Right);

        // Axis ticks on right Y axis
        var tickCount = 12;
        // Twelve intervals give 13 evenly spaced price ticks from the fitted minimum to the fitted
        // maximum, whatever the ladder step is.
        var yStep = yRange / tickCount;
        var customTicks = new List<Tick>();
        for (int i = 0; i <= tickCount; i++)
        {
            var yPos = fittedYMin + i * yStep;
            customTicks.Add(new Tick(yPos, yPos.ToString(_ticksPriceFormat)));
        }
        plt.Axes.Right.TickGenerator = new ScottPlot.TickGenerators.NumericManual(customTicks.ToArray());
    }

    /// <summary>
    /// Returns a ladder step for the given spread and Y range. The candidate table holds one value,
    /// 10, so the first loop always picks 10.
    /// </summary>
    private static double DetermineTicksLadderStep(double spread, double yRange)
    {
        var ladderSteps = new double[] { 10 };

        var priceRatio = spread / 1;
        var desiredStep = ladderSteps[^1];
        foreach (var step in ladderSteps)
        {
            if (priceRatio <= step * 3)
            {
                desiredStep = step;
                break;
            }
        }

        // Fewer than 13 whole steps in the range leads to a finer step.
        var levelCount = yRange > 0 ? (int)(yRange / desiredStep) : 0;
        if (levelCount < 13)
        {
            for (int i = ladderSteps.Length - 1; i >= 0; i--)
            {
                if (yRange > 0 && (int)(yRange / ladderSteps[i]) >= 13)
                {
                    desiredStep = ladderSteps[i];
                    break;
                }
            }
            // Example: yRange 0.0052 gives (int)(0.0052/10) = 0. The step becomes 0.0052/13 =
            // 0.0004, which is exactly 13 levels. A yRange of 200 keeps the step at 10, and a
            // yRange of 0 also returns 10.
            if (yRange > 0 && (int)(yRange / desiredStep) < 13)
                desiredStep = yRange / 13;
        }

        return desiredStep;
    }

    private void EnsureTicksCrosshair(ScottPlot.Plot plt)
    {
        // The crosshair set is rebuilt when any part is null or the vertical line is no longer in
        // the plot, for example after a plot clear.
        if (_ticksVCross == null || _ticksHCross == null || _ticksXTracker == null || _ticksYTracker == null
            || (_ticksVCross != null && !plt.PlottableList.Contains(_ticksVCross)))
        {
            _ticksVCross = plt.Add.VerticalLine(0);
            _ticksHCross = plt.Add.HorizontalLine(0);
            _ticksXTracker = plt.Add.Text("", 0, 0);
            _ticksYTracker = plt.Add.Text("", 0, 0);

            foreach (var item in new IPlottable[] { _ticksVCross, _ticksHCross, _ticksXTracker, _ticksYTracker })
            {
                item.Axes.XAxis = plt.Axes.Bottom;
                item.Axes.YAxis = plt.Axes.Right;
            }

            _ticksXTracker.LabelFontSize = 7;
            _ticksYTracker.LabelFontSize = 7;
            // New crosshair parts start hidden. Only UpdateTicksCrosshair makes them visible.
            _ticksVCross.IsVisible = false;
            _ticksHCross.IsVisible = false;
            _ticksXTracker.IsVisible = false;
            _ticksYTracker.IsVisible = false;
        }

        var isDark = ThemeService.Instance.IsDarkMode;
        // Colour, pattern and width are set on every call, so a theme change is picked up by the
        // next refresh or mouse move.
        var crosshairColor = isDark ? Colors.White.WithAlpha(0.4) : Colors.Black.WithAlpha(0.4);
        _ticksVCross.Color = crosshairColor;
        _ticksHCross.Color = crosshairColor;
        _ticksVCross.LinePattern = LinePattern.Solid;
        _ticksHCross.LinePattern = LinePattern.Solid;
        _ticksVCross.LineWidth = 0.5f;
        _ticksHCross.LineWidth = 0.5f;
    }

    private void UpdateTicksCrosshair(ScottPlot.Plot plt, double x, double y)
    {
        // Does nothing while crosshairs are toggled off. Parts hidden earlier therefore stay
        // hidden.
        if (_ticksVCross == null || _ticksHCross == null || _ticksXTracker == null || _ticksYTracker == null || !_ticksShowCrosshairs) return;

        _ticksVCross.X = x;
        _ticksHCross.Y = y;
        _ticksVCross.IsVisible = true;
        _ticksHCross.IsVisible = true;

        // The time label is pinned to the bottom edge of the visible area, and the price label to
        // the right edge.
        var limits = plt.Axes.GetLimits(plt.Axes.Bottom, plt.Axes.Right);
        _ticksXTracker.Location = new Coordinates(x, limits.Bottom);
        // x is an OLE Automation date, matching the X values of the series.
        _ticksXTracker.LabelText = DateTime.FromOADate(x).ToString("HH:mm");
        _ticksXTracker.IsVisible = true;

        _ticksYTracker.Location = new Coordinates(limits.Right, y);
        _ticksYTracker.LabelText = y.ToString(_ticksPriceFormat);
        _ticksYTracker.IsVisible = true;
    }

    /// <summary>
    /// Handles pointer movement over the ticks chart area.
    /// </summary>
    private void TicksChart_PointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (TicksChartPlot == null) return;

        var position = e.GetPosition(TicksChartPlot);
        _ticksLastMouseX = position.X;
        _ticksLastMouseY = position.Y;
        // The pixel position is stored before any drawing, so RefreshTicksChart can redraw the
        // crosshair even if the code below throws.
        _ticksHasMouse = true;

        try
        {
            var plt = TicksChartPlot.Plot;
            lock (plt.Sync)
            {
                // The same lock as RefreshTicksChart is taken, so crosshair edits never overlap a
                // rebuild.
                EnsureTicksCrosshair(plt);
                var mouseCoords = plt.GetCoordinates((float)position.X, (float)position.Y, plt.Axes.Bottom, plt.Axes.Right);
                UpdateTicksCrosshair(plt, mouseCoords.X, mouseCoords.Y);
            }
            TicksChartPlot.Refresh();
        }
        catch { }
    }

    /// <summary>
    /// Handles pointer leaving the ticks chart area.
    /// </summary>
    private void TicksChart_PointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (TicksChartPlot == null) return;
        // Clearing the flag stops later refreshes from redrawing the crosshair at the last
        // position.
        _ticksHasMouse = false;
        lock (TicksChartPlot.Plot.Sync)
        {
            if (_ticksVCross != null) _ticksVCross.IsVisible = false;
            if (_ticksHCross != null) _ticksHCross.IsVisible = false;
            if (_ticksXTracker != null) _ticksXTracker.IsVisible = false;
            if (_ticksYTracker != null) _ticksYTracker.IsVisible = false;
        }
        TicksChartPlot.Refresh();
    }

    /// <summary>
    /// Handles ScottPlot render finished event to position price labels.
    /// </summary>
    private void TicksChart_RenderFinished(object? sender, RenderDetails details)
    {
        // When either control is missing, no label update is queued.
        if (TicksChartPlot == null || TicksPriceLabelsCanvas == null) return;

        // Positioning is queued on the UI thread rather than run inside the render callback. It
        // then reads the render's finished data area.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                UpdateTicksPriceLabelPositions();
            }
            catch { }
        });
    }

    /// <summary>
    /// Positions the Bid/Ask labels on the right border of the chart at current price levels.
    /// </summary>
    private void UpdateTicksPriceLabelPositions()
    {
        if (TicksChartPlot == null || _ticksBidLabelBorder == null || _ticksAskLabelBorder == null)
            return;

        if (_ticksBidLabelText == null || _ticksAskLabelText == null)
            return;

        // A bid or ask of zero or below is treated as no price, and the labels keep their last
        // position.
        if (_ticksCurrentBid <= 0 || _ticksCurrentAsk <= 0)
            return;

        var plt = TicksChartPlot.Plot;
        try
        {
            var bounds = TicksChartPlot.Bounds;
            if (bounds.Width == 0 || bounds.Height == 0)
                return;

            // Only the Y pixel of each price is used. The X coordinate 0 is a placeholder for the
            // conversion.
            var bidPixel = plt.GetPixel(new Coordinates(0, _ticksCurrentBid), plt.Axes.Bottom, plt.Axes.Right);
            var askPixel = plt.GetPixel(new Coordinates(0, _ticksCurrentAsk), plt.Axes.Bottom, plt.Axes.Right);

            // The labels sit 2 px left of the right edge of the last rendered data area.
            var rightEdge = plt.RenderManager.LastRender.DataRect.Right - 2;

            _ticksBidLabelText.Text = _ticksCurrentBid.ToString(_ticksPriceFormat);
            _ticksAskLabelText.Text = _ticksCurrentAsk.ToString(_ticksPriceFormat);

            Canvas.SetLeft(_ticksBidLabelBorder, rightEdge);
            // Each label's top is placed 6.5 px above its price line.
            Canvas.SetTop(_ticksBidLabelBorder, bidPixel.Y - 6.5);
            _ticksBidLabelBorder.IsVisible = true;

            Canvas.SetLeft(_ticksAskLabelBorder, rightEdge);
            Canvas.SetTop(_ticksAskLabelBorder, askPixel.Y - 6.5);
            // The ask label follows the same toggle as the ask line. The bid label is always shown
            // when positioned.
            _ticksAskLabelBorder.IsVisible = _ticksShowAskLine;
        }
        catch { }
    }

    /// <summary>
    /// Cleans up chart-related event subscriptions and references.
    /// </summary>
    private void CleanupTicksChart()
    {
        _ticksUnsubscribe?.Invoke();
        _ticksUnsubscribe = null;

        // The chart window and tab events are only removed when the flag records that they were
        // added, so repeated cleanup is harmless.
        if (_ticksActiveWindowSubscribed)
        {
            MdiChartService.Instance.ActiveWindowChanged -= OnActiveChartWindowChanged;
            ChartTabService.Instance.OnActiveTabChanged -= OnActiveChartTabChanged;
            _ticksActiveWindowSubscribed = false;
        }

        if (TicksChartPlot != null)
        {
            TicksChartPlot.PointerMoved -= TicksChart_PointerMoved;
            TicksChartPlot.PointerExited -= TicksChart_PointerExited;
            // The render handler is only removed when the chart was marked as initialized.
            if (_ticksChartInitialized)
                TicksChartPlot.Plot.RenderManager.RenderFinished -= TicksChart_RenderFinished;
        }

        // Resetting the flag and the symbol lets a later initialization subscribe and load again.
        _ticksChartInitialized = false;
        _ticksCurrentSymbol = null;
    }

    #endregion

    #region Ticks Chart Toolbar Handlers

    private void OnTicksChartClicked(object? sender, RoutedEventArgs e)
    {
        // Open chart for the current symbol
        if (_viewModel != null && !string.IsNullOrEmpty(_ticksCurrentSymbol))
        {
            // Symbols are matched without regard to case. Nothing happens if the symbol is not in
            // the view model's list.
            var marketSymbol = _viewModel.Symbols.FirstOrDefault(s =>
                string.Equals(s.Symbol, _ticksCurrentSymbol, StringComparison.OrdinalIgnoreCase));
            if (marketSymbol != null)
                _viewModel.HandleSymbolDoubleClick(marketSymbol, _viewModel.CurrentSelectedSymbol);
        }
    }

    private void OnTicksPriceHistoryClicked(object? sender, RoutedEventArgs e)
    {
        // The price history of the tick chart's symbol: the Symbols dialog opened on it, where its
        // bars and ticks are requested for a date range.
        var window = new SymbolsWindow(_ticksCurrentSymbol ?? _viewModel?.CurrentSelectedSymbol?.Symbol);
        window.Show();
    }

    private void OnTicksNewPositionClicked(object? sender, RoutedEventArgs e)
    {
        // Open new trade/position window for current symbol on this tab
        if (string.IsNullOrEmpty(_ticksCurrentSymbol))
            return;

        // If the symbol is not in the list, the code falls through and opens an empty trade window
        // instead.
        var marketSymbol = _viewModel?.Symbols.FirstOrDefault(s =>
            string.Equals(s.Symbol, _ticksCurrentSymbol, StringComparison.OrdinalIgnoreCase));
        if (marketSymbol != null)
        {
            TradingWindowManager.Instance.ShowNewTradeWindow(
                marketSymbol.Symbol,
                marketSymbol.SymbolId,
                marketSymbol.Bid,
                marketSymbol.Ask);
            return;
        }
        // Opens the trade window with no symbol, a default id and zero prices.
        TradingWindowManager.Instance.ShowNewTradeWindow(null, default, 0, 0);
    }

    private void OnTicksAskLineClicked(object? sender, RoutedEventArgs e)
    {
        _ticksShowAskLine = !_ticksShowAskLine;
        // The change applies at once. Later refreshes read the same flag for the new ask series.
        if (_ticksAskScatter != null)
            _ticksAskScatter.IsVisible = _ticksShowAskLine;
        if (_ticksAskLabelBorder != null)
            _ticksAskLabelBorder.IsVisible = _ticksShowAskLine;
        TicksChartPlot?.Refresh();
    }

    private void OnTicksCrosshairsClicked(object? sender, RoutedEventArgs e)
    {
        _ticksShowCrosshairs = !_ticksShowCrosshairs;
        // Turning the crosshairs on shows nothing until the next pointer move or refresh.
        if (!_ticksShowCrosshairs && TicksChartPlot != null)
        {
            // Hide crosshairs immediately when toggled off
            lock (TicksChartPlot.Plot.Sync)
            {
                if (_ticksVCross != null) _ticksVCross.IsVisible = false;
                if (_ticksHCross != null) _ticksHCross.IsVisible = false;
                if (_ticksXTracker != null) _ticksXTracker.IsVisible = false;
                if (_ticksYTracker != null) _ticksYTracker.IsVisible = false;
            }
            TicksChartPlot.Refresh();
        }
    }

    private void OnTicksGridsClicked(object? sender, RoutedEventArgs e)
    {
        _ticksShowGrids = !_ticksShowGrids;
        if (TicksChartPlot != null)
        {
            var plt = TicksChartPlot.Plot;
            lock (plt.Sync)
            {
                // Toggles both the ScottPlot grid and the dotted ladder lines.
                plt.Grid.IsVisible = _ticksShowGrids;
                // Toggle ladder line visibility
                if (_ticksLadderLines != null)
                {
                    foreach (var line in _ticksLadderLines)
                        line.IsVisible = _ticksShowGrids;
                }
            }
            TicksChartPlot.Refresh();
        }
    }

    private void OnTicksPrintClicked(object? sender, RoutedEventArgs e)
    {
        if (TicksChartPlot == null) return;

        // The chart goes to a temporary PNG that the system prints (Windows "print" verb) or opens
        // in its default viewer, as the main menu's chart print does.
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                $"ticks-{_ticksCurrentSymbol ?? "chart"}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // The image is always 1280×720, whatever size the chart has on screen.
            TicksChartPlot.Plot.SavePng(path, 1280, 720);

            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, Verb = "print", UseShellExecute = true });
            else
                System.Diagnostics.Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", path);
        }
        catch (Exception)
        {
        }
    }

    private async void OnTicksSaveAsPictureClicked(object? sender, RoutedEventArgs e)
    {
        if (TicksChartPlot == null) return;

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Without a storage provider, for example when the view is not attached to a window,
            // no dialog is shown.
            if (topLevel?.StorageProvider == null)
                return;

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Ticks Chart",
                SuggestedFileName = $"ticks-{_ticksCurrentSymbol ?? "chart"}-{DateTime.Now:yyyyMMdd-HHmmss}.png",
                DefaultExtension = "png",
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new FilePickerFileType("PNG Image")
                    {
                        Patterns = new List<string> { "*.png" }
                    }
                }
            });

            // A null file means the user cancelled the dialog.
            if (file == null)
                return;

            // The image is rendered again at 1280×720 instead of copying the on-screen bitmap.
            var image = TicksChartPlot.Plot.GetImage(1280, 720);
            var bytes = image.GetImageBytes(ScottPlot.ImageFormat.Png);

            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
        }
        catch (Exception)
        {
        }
    }

    private void OnTicksClearChartClicked(object? sender, RoutedEventArgs e)
    {
        // Clear all data
        lock (_ticksDataLock)
        {
            _ticksTimes.Clear();
            _ticksBidPrices.Clear();
            _ticksAskPrices.Clear();
        }

        // The plot clear below removes these plottables, so their references are dropped. The next
        // refresh then recreates them, and a null ladder list forces a new step.
        _ticksBidScatter = null;
        _ticksAskScatter = null;
        _ticksLadderLines = null;

        if (TicksChartPlot != null)
        {
            var plt = TicksChartPlot.Plot;
            lock (plt.Sync)
            {
                // Removes every plottable. The crosshair references are nulled in the same locked
                // block, so EnsureTicksCrosshair will build new ones.
                plt.Clear();
                _ticksVCross = null;
                _ticksHCross = null;
                _ticksXTracker = null;
                _ticksYTracker = null;
            }
            ApplyTicksChartTheme();
            // With empty lists, RefreshTicksChart returns early until new ticks arrive, so the
            // chart stays blank.
            TicksChartPlot.Refresh();
        }
    }

    private void OnTicksMaximizeClicked(object? sender, RoutedEventArgs e)
    {
        OnMaximizeClicked(sender, e);
    }

    #endregion

    #region Trading Panel

    /// <summary>
    /// Initializes the Trading panel state and wires up lot size display.
    /// </summary>
    private void InitializeTradingPanel()
    {
        // Lot size displays are updated with Loaded priority, after queued layout and loading
        // work.
        _tradingPanelActive = true;

        // Initialize lot size display after controls are loaded
        Dispatcher.UIThread.Post(() =>
        {
            UpdateAllLotSizeDisplays();
        }, DispatcherPriority.Loaded);
    }

    private async void OnTradingCardSellClicked(object? sender, RoutedEventArgs e)
    {
        // A sender with no symbol plays the rejection sound. Any failure of that sound is ignored.
        var symbolData = GetSymbolFromSender(sender);
        if (symbolData == null || string.IsNullOrEmpty(symbolData.Symbol))
        {
            try { SoundService.Instance.PlaySound(SoundType.TradeRejected); } catch { }
            return;
        }
        // The order is placed through the shared ExecuteTradingCardOrderAsync, with Sell as the
        // side.
        await ExecuteTradingCardOrderAsync(symbolData, EnSideType.Sell);
    }

    private async void OnTradingCardBuyClicked(object? sender, RoutedEventArgs e)
    {
        var symbolData = GetSymbolFromSender(sender);
        if (symbolData == null || string.IsNullOrEmpty(symbolData.Symbol))
        {
            try { SoundService.Instance.PlaySound(SoundType.TradeRejected); } catch { }
            return;
        }
        // Same path as Sell, with Buy as the side.
        await ExecuteTradingCardOrderAsync(symbolData, EnSideType.Buy);
    }

    #endregion
}
