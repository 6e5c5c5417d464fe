/*
 * Draws the current bid and ask prices as two horizontal lines on the chart's right axis, with a
 * colored price label for each on a separate canvas beside the data area. UpdatePrices is the live
 * path: it skips changes below a small threshold and while a drag is in progress, then applies the
 * lines on the UI thread under the plot's lock. RestoreLines rebuilds both lines and labels after
 * the plot is reset. UpdateLabelPositions is shared by every path that places labels, so the
 * labels follow the line Y values and the last render's pixel layout.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using LinePattern = ScottPlot.LinePattern;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Manages Bid/Ask horizontal lines and colored price-axis labels on a chart.
/// </summary>
public partial class BidAskLineManager
{
    /// <summary>
    /// A price counts as changed only if it moves by at least this much; for example a bid going
    /// from 1.2345600 to 1.2345605 differs by 0.0000005 and is not redrawn.
    /// </summary>
    private const double PRICE_CHANGE_THRESHOLD = 0.000001;

    private readonly AvaPlot _avaPlot;
    private readonly Canvas _priceLabelCanvas;
    private Border? _bidLabelBorder;
    private Border? _askLabelBorder;
    private readonly Func<double, string> _formatPrice;

    private HorizontalLine? _bidLine;
    private HorizontalLine? _askLine;
    /// <summary>
    /// Both start at zero, so the first call with any nonzero price counts as a change.
    /// </summary>
    private double _lastRenderedBidPrice;
    private double _lastRenderedAskPrice;
    /// <summary>
    /// Blocks a nested call to UpdateLabelPositions while one is already running; it is reset in a
    /// finally block even if placing a label throws.
    /// </summary>
    private volatile bool _isUpdatingLabels;

    public BidAskLineManager(AvaPlot avaPlot, Canvas priceLabelCanvas, Func<double, string> formatPrice)
    {
        _avaPlot = avaPlot ?? throw new ArgumentNullException(nameof(avaPlot));
        _priceLabelCanvas = priceLabelCanvas ?? throw new ArgumentNullException(nameof(priceLabelCanvas));
        _formatPrice = formatPrice ?? throw new ArgumentNullException(nameof(formatPrice));
    }

    /// <summary>
    /// Update bid and ask lines with new prices.
    /// Skips update during dragging.
    /// </summary>
    public void UpdatePrices(double bid, double ask, bool isDragging, bool isSymbolDrag)
    {
        // While the user is dragging, the lines are not moved and the last rendered prices are
        // left as they were.
        if (isDragging || isSymbolDrag)
            return;

        var bidChanged = Math.Abs(bid - _lastRenderedBidPrice) >= PRICE_CHANGE_THRESHOLD;
        var askChanged = Math.Abs(ask - _lastRenderedAskPrice) >= PRICE_CHANGE_THRESHOLD;

        // Even with no price change, the update continues if either line is missing, so lines
        // removed by RemoveExistingLines come back on the next tick.
        if (!bidChanged && !askChanged && _bidLine != null && _askLine != null)
            return;

        // The prices are recorded before the UI work runs, so the next call compares against them
        // even if that work has not run yet.
        _lastRenderedBidPrice = bid;
        _lastRenderedAskPrice = ask;

        // Plot objects and Avalonia controls are changed only inside this UI-thread callback, at
        // background priority.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (isDragging || isSymbolDrag)
                return;

            try
            {
                // Holding the plot's Sync lock keeps a render from running while the line
                // positions are being changed.
                lock (_avaPlot.Plot.Sync)
                {
                    // If only one line exists, both are removed and recreated, so the pair never
                    // gets out of step.
                    if (_bidLine == null || _askLine == null)
                    {
                        RemoveExistingLines();
                        AddNewLines(bid, ask);
                    }
                    else
                    {
                        // When both lines exist, they are moved in place and the labels are
                        // refreshed, with nothing added or removed.
                        _bidLine.Y = bid;
                        _askLine.Y = ask;
                        UpdateLabelPositions(bid, ask);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore render errors from Bid/Ask line updates
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Force recreation of bid/ask lines (used after RebuildPlot operations).
    /// </summary>
    public void RestoreLines(double bid, double ask)
    {
        // Unlike UpdatePrices, this runs at once on the caller's thread without the plot lock, and
        // it adds lines only when both prices are positive.
        RemoveExistingLines();
        if (bid > 0 && ask > 0)
            AddNewLines(bid, ask);
    }

    /// <summary>
    /// Move the bid/ask price labels to follow the current plot rendering.
    /// </summary>
    public void UpdateAnnotationPositions()
    {
        // The labels are placed from the lines' current Y values, so nothing happens until
        // AddNewLines has run.
        if (_bidLine != null && _askLine != null)
            UpdateLabelPositions(_bidLine.Y, _askLine.Y);
    }

    /// <summary>
    /// Hide bid/ask price labels.
    /// </summary>
    public void HideLabels()
    {
        if (_bidLabelBorder != null) _bidLabelBorder.IsVisible = false;
        if (_askLabelBorder != null) _askLabelBorder.IsVisible = false;
    }

    /// <summary>
    /// Show bid/ask price labels and update their positions.
    /// </summary>
    public void ShowLabels()
    {
        if (_bidLabelBorder != null) _bidLabelBorder.IsVisible = true;
        if (_askLabelBorder != null) _askLabelBorder.IsVisible = true;
        UpdateAnnotationPositions();
    }

    private void RemoveExistingLines()
    {
        if (_bidLine != null)
        {
            _avaPlot.Plot.Remove(_bidLine);
            _bidLine = null;
        }
        if (_askLine != null)
        {
            _avaPlot.Plot.Remove(_askLine);
            _askLine = null;
        }
        // Removing the label Borders as well makes UpdateLabelPositions create fresh ones on the
        // next call.
        if (_bidLabelBorder != null && _priceLabelCanvas != null)
        {
            _priceLabelCanvas.Children.Remove(_bidLabelBorder);
            _bidLabelBorder = null;
        }
        if (_askLabelBorder != null && _priceLabelCanvas != null)
        {
            _priceLabelCanvas.Children.Remove(_askLabelBorder);
            _askLabelBorder = null;
        }
    }

    private void AddNewLines(double bid, double ask)
    {
        var plot = _avaPlot.Plot;

        _bidLine = plot.Add.HorizontalLine(bid);
        _bidLine.LineColor = ChartColorScheme.BidLine;
        _bidLine.LineWidth = 2f;
        _bidLine.LinePattern = LinePattern.Solid;
        _bidLine.IsVisible = true;
        // Both lines use the right axis, which is the same axis UpdateLabelPositions uses to turn
        // a price into a pixel.
        _bidLine.Axes.YAxis = plot.Axes.Right;

        _askLine = plot.Add.HorizontalLine(ask);
        _askLine.LineColor = ChartColorScheme.AskLine;
        _askLine.LineWidth = 1f;
        _askLine.LinePattern = LinePattern.Solid;
        _askLine.IsVisible = true;
        _askLine.Axes.YAxis = plot.Axes.Right;

        AddLabels(bid, ask);
    }

    private void AddLabels(double bid, double ask)
    {
        UpdateLabelPositions(bid, ask);
    }

    private void UpdateLabelPositions(double bid, double ask)
    {
        if (_isUpdatingLabels) return;

        try
        {
            _isUpdatingLabels = true;
            var plot = _avaPlot.Plot;
            // The pixel positions come from the most recent render, so labels placed before the
            // first render or after a resize use that earlier layout.
            var dataRect = plot.LastRender.DataRect;
            var bidPixel = plot.GetPixel(new Coordinates(0, bid), plot.Axes.Bottom, plot.Axes.Right);
            var askPixel = plot.GetPixel(new Coordinates(0, ask), plot.Axes.Bottom, plot.Axes.Right);
            // Each label starts 2 px to the right of the data area's right edge.
            var labelX = dataRect.Right + 2f;

            // Bid label
            if (_bidLabelBorder == null)
            {
                _bidLabelBorder = CreateLabel(_formatPrice(bid), ChartColorScheme.GetBidLabelColor());
                _priceLabelCanvas!.Children.Add(_bidLabelBorder);
            }
            else
            {
                var tb = _bidLabelBorder.Child as TextBlock;
                if (tb != null) tb.Text = _formatPrice(bid);
            }
            Canvas.SetLeft(_bidLabelBorder, labelX);
            // Subtracting half the label's height centers it on the line. A newly created Border
            // has not been laid out yet, so its height is zero and the first placement puts the
            // label's top edge on the line.
            Canvas.SetTop(_bidLabelBorder, bidPixel.Y - _bidLabelBorder.Bounds.Height / 2);

            // Ask label
            if (_askLabelBorder == null)
            {
                _askLabelBorder = CreateLabel(_formatPrice(ask), ChartColorScheme.GetAskLabelColor());
                _priceLabelCanvas!.Children.Add(_askLabelBorder);
            }
            else
            {
                var tb = _askLabelBorder.Child as TextBlock;
                if (tb != null) tb.Text = _formatPrice(ask);
            }
            Canvas.SetLeft(_askLabelBorder, labelX);
            Canvas.SetTop(_askLabelBorder, askPixel.Y - _askLabelBorder.Bounds.Height / 2);
        }
        finally
        {
            _isUpdatingLabels = false;
        }
    }

    /// <summary>
    /// The background and border use the same color, so the 1 px border widens the colored box
    /// without showing as an outline.
    /// </summary>
    private Border CreateLabel(string text, Avalonia.Media.Color bgColor)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(bgColor),
            BorderBrush = new SolidColorBrush(bgColor),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(2),
            Padding = new Avalonia.Thickness(5, 2),
            Child = new TextBlock
            {
                Text = text,
                Foreground = Avalonia.Media.Brushes.White,
                FontSize = 9,
                FontWeight = Avalonia.Media.FontWeight.Bold
            }
        };
        return border;
    }
}
