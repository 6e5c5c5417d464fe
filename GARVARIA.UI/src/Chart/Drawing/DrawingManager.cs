/*
 * Keeps the list of chart drawings, turns pointer input into creating, selecting, dragging and
 * removing them, and paints them along with any preview of a drawing in progress. Pointer
 * positions arrive in chart units: a fractional bar index for x and a price for y. In a creation
 * mode, HandleCreationClick counts clicks until a drawing can be built, then Finish appends it,
 * selects it and returns the mode to None. With no mode set, presses hit-test existing drawings
 * and may start a drag, which OnPointerMoved feeds to ApplyDrag until OnPointerReleased ends it.
 * RenderAll and RenderAxisLabels read the fields the pointer handlers last wrote, and
 * CaptureTimeAnchors is called through CandlesProvider after creation, after drags and on request.
 */
namespace GARVARIA.UI.Chart.Drawing;

using GARVARIA.UI.Chart.Models;
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// _selectedDrawing is the single primary selection, while each drawing's IsSelected flag can mark
/// several drawings at once through additive clicks or AddToSelection; the methods below keep the
/// two in step.
/// </summary>
public class DrawingManager
{
    /// <summary>
    /// List order is z-order: RenderAll paints first to last, so later drawings sit on top, and
    /// OnPointerPressed hit-tests last to first, so the topmost one wins. Finish and RemoveLast
    /// rely on the newest drawing being at the end.
    /// </summary>
    private readonly List<DrawingObject> _drawings = new List<DrawingObject>();
    /// <summary>
    /// Clicks taken so far in the current creation: 0 when idle, up to 2 for two-point tools and 3
    /// for FibonacciProjection and FibonacciChannel; Finish and SetMode reset it.
    /// </summary>
    private int _clickCount;
    private ChartDrawingMode _currentMode;
    /// <summary>
    /// Chart position where the last drag step was applied, not where the press happened;
    /// OnPointerMoved computes each delta from here.
    /// </summary>
    private double _dragLastX;
    private double _dragLastY;
    /// <summary>
    /// Names the part of the selected drawing a drag moves: "start", "end", "middle", "body" or
    /// "resize", with "" meaning no drag; ApplyDrag interprets it per drawing type.
    /// </summary>
    private string _dragHandle = "";
    /// <summary>
    /// Last pointer position in chart units, written by every OnPointerMoved; SetMode clears the
    /// flag, so a new mode shows no hover preview until the pointer moves.
    /// </summary>
    private bool _hasHover;
    private double _hoverX;
    private double _hoverY;
    /// <summary>
    /// Stroke being drawn in FreeHand mode between press and release. It stays outside _drawings
    /// until OnPointerReleased adds it, and while it is non-null, moves go to it before anything
    /// else.
    /// </summary>
    private FreeHandDrawing? _activeFreeHand;
    private bool _isCreating;
    private bool _isDragging;
    /// <summary>
    /// Second click of a three-click tool, kept apart from _endX/_endY, which keep following the
    /// pointer as the third point.
    /// </summary>
    private double _secondX;
    private double _secondY;
    /// <summary>
    /// Primary selection: the drawing whose handles are checked on press and which drags move; null
    /// when there is none.
    /// </summary>
    private DrawingObject? _selectedDrawing;
    /// <summary>
    /// Creation anchor from the first click, in chart units; x is a fractional bar index truncated
    /// to int where used, so 12.8 becomes bar 12.
    /// </summary>
    private double _startX;
    private double _startY;
    /// <summary>
    /// Far point of the preview: set equal to the start on the first click, then updated on each
    /// move while creating and on later clicks.
    /// </summary>
    private double _endX;
    private double _endY;

    /// <summary>
    /// Invoked each time anchors are captured; a null provider or an empty candle list makes
    /// capture do nothing.
    /// </summary>
    public Func<IReadOnlyList<Candle>>? CandlesProvider { get; set; }

    /// <summary>
    /// Static, so one assignment is shared by every DrawingManager in the process.
    /// </summary>
    public static Func<double, string>? PriceLabelProvider { set; get; }
    public static Func<int, string>? TimeLabelProvider { set; get; }

    /// <summary>
    /// Appends on top of the z-order without selecting. While IsLoadingFromPersistence is true, the
    /// drawing is kept as given and no anchors are captured from the current candles.
    /// </summary>
    public void AddDrawing(DrawingObject drawing)
    {
        _drawings.Add(drawing);
        if (IsLoadingFromPersistence)
            return;
        CaptureAnchorsFor(drawing);
    }

    /// <summary>
    /// DeselectAll runs before clearing, so DrawingDeselected still fires when something was
    /// selected.
    /// </summary>
    public void ClearAll()
    {
        DeselectAll();
        _drawings.Clear();
    }

    /// <summary>
    /// Shared guard for capturing a single drawing: it does nothing when no candles are available,
    /// so callers need not check.
    /// </summary>
    private void CaptureAnchorsFor(DrawingObject drawing)
    {
        var candles = CandlesProvider?.Invoke();
        if (candles == null || candles.Count == 0)
            return;
        drawing.CaptureTimeAnchors(candles);
    }

    /// <summary>
    /// Uses the candles passed in rather than CandlesProvider, and skips every drawing when the
    /// list is null or empty.
    /// </summary>
    public void RealignAllToCandles(IReadOnlyList<Candle> candles)
    {
        if (candles == null || candles.Count == 0)
            return;
        foreach (var d in _drawings)
            d.RealignToCandles(candles);
    }

    /// <summary>
    /// Same empty-candle rule as CaptureAnchorsFor, applied to every drawing, hidden and locked
    /// ones included.
    /// </summary>
    public void CaptureAnchorsForAll()
    {
        var candles = CandlesProvider?.Invoke();
        if (candles == null || candles.Count == 0)
            return;
        foreach (var d in _drawings)
            d.CaptureTimeAnchors(candles);
    }

    /// <summary>
    /// Only the primary selection is captured; other drawings flagged IsSelected are left alone.
    /// OnPointerReleased calls this at the end of each drag.
    /// </summary>
    public void CaptureAnchorsForSelected()
    {
        if (_selectedDrawing != null)
            CaptureAnchorsFor(_selectedDrawing);
    }


    public ChartDrawingMode CurrentMode => _currentMode;
    public IReadOnlyList<DrawingObject> Drawings => _drawings;
    public DrawingObject? SelectedDrawing => _selectedDrawing;
    /// <summary>
    /// True from the first creation click until Finish or SetMode; while it is set, RenderAll shows
    /// the creation preview instead of the hover preview.
    /// </summary>
    public bool IsCreating => _isCreating;
    /// <summary>
    /// True while a freehand stroke is in progress, from the press until release or SetMode.
    /// </summary>
    public bool IsFreeHandCreating => _activeFreeHand != null;
    public bool IsDragging => _isDragging;
    /// <summary>
    /// Read only by AddDrawing, where true skips anchor capture.
    /// </summary>
    public bool IsLoadingFromPersistence { get; set; } = false;
    /// <summary>
    /// Raised by Finish after the new drawing has been selected.
    /// </summary>
    public event Action? DrawingCompleted;
    public event Action<DrawingObject>? DrawingSelected;
    public event Action? DrawingDeselected;
    /// <summary>
    /// Carries the alert id and the new price after an AlertLine with a positive AlertId has been
    /// dragged.
    /// </summary>
    public event Action<ulong, double>? AlertLineDragCompleted;

    /// <summary>
    /// Abandons any creation in progress, including an unreleased freehand stroke, which is dropped
    /// without being added. Selection and any ongoing drag are left as they are.
    /// </summary>
    public void SetMode(ChartDrawingMode mode)
    {
        _isCreating   = false;
        _clickCount   = 0;
        _activeFreeHand = null;
        _hasHover = false;
        _currentMode  = mode;
    }

    public void ResetMode() => SetMode(ChartDrawingMode.None);

    /// <summary>
    /// Paint order: every drawing, then either the creation preview on top (once at least one click
    /// has been taken) or the hover preview for the active mode.
    /// </summary>
    public void RenderAll(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        foreach (var d in _drawings)
            d.Draw(ctx, vp, w, h);

        if (_isCreating && _clickCount >= 1)
            RenderPreview(ctx, vp, w, h);

        if (!_isCreating)
            RenderHoverPreview(ctx, vp, w, h);
    }

    /// <summary>
    /// Draws a dashed guide at the pointer before the first click, for the modes UsesHoverPreview
    /// lists. The hover x is truncated to a whole bar, so the guide snaps to bars while y follows
    /// the price exactly.
    /// </summary>
    private void RenderHoverPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!UsesHoverPreview(_currentMode) || !_hasHover) return;

        double x = vp.IndexToX((int)_hoverX, w);
        double y = vp.PriceToY(_hoverY, h);
        // ChartMarker uses its fixed marker color; every other mode uses one semi-transparent
        // color with alpha 190.
        var preview = _currentMode == ChartDrawingMode.ChartMarker
            ? Color.Parse("#9B59B6")
            : Color.FromArgb(190, 255, 210, 70);
        // Dash of 7 px with a 4 px gap; the dot brush reuses the preview color at alpha 80 as a
        // faint fill.
        var dash = new DashStyle(new[] { 7.0, 4.0 }, 0);
        var pen = new Pen(new SolidColorBrush(preview), 1.5, dash);
        var dot = new SolidColorBrush(Color.FromArgb(80, preview.R, preview.G, preview.B));

        switch (_currentMode)
        {
            case ChartDrawingMode.HorizontalLine:
                ctx.DrawLine(pen, new Point(0, y), new Point(w, y));
                // The grip dot sits 12 px in from the right edge but never left of x = 8; for
                // example, w = 15 gives 8 rather than 3.
                ctx.DrawEllipse(dot, pen, new Point(Math.Max(8, w - 12), y), 4, 4);
                break;
            case ChartDrawingMode.VerticalLine:
            case ChartDrawingMode.ChartMarker:
                ctx.DrawLine(pen, new Point(x, 0), new Point(x, h));
                ctx.DrawEllipse(dot, pen, new Point(x, Math.Max(8, h - 12)), 4, 4);
                break;
            case ChartDrawingMode.AddText:
            case ChartDrawingMode.AddLabel:
                // Uses the same sample text that HandleCreationClick gives the new TextLabel, so
                // the preview matches the result.
                DrawTextHoverPreview(ctx, x, y, _currentMode == ChartDrawingMode.AddText ? "Text" : "Label", preview);
                break;
            case ChartDrawingMode.FreeHand:
                ctx.DrawEllipse(dot, pen, new Point(x, y), 5, 5);
                break;
        }
    }

    /// <summary>
    /// The box is padded 4 px on every side, with the text's left edge at x and the text centred
    /// vertically on y. Example: text 30 wide and 16 high at (100, 200) gives a rectangle from (96,
    /// 188) sized 38 by 24.
    /// </summary>
    private static void DrawTextHoverPreview(DrawingContext ctx, double x, double y, string text, Color color)
    {
        var textBrush = new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B));
        var bg = new SolidColorBrush(Color.FromArgb(90, 0x00, 0x00, 0x00));
        var border = new Pen(textBrush, 1.0) { DashStyle = DashStyle.Dash };
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, textBrush);
        var rect = new Rect(x - 4, y - ft.Height / 2 - 4, ft.Width + 8, ft.Height + 8);
        ctx.DrawRectangle(bg, border, rect);
        ctx.DrawText(ft, new Point(x, y - ft.Height / 2));
    }

    /// <summary>
    /// Modes that show a pointer guide before the first click; OnPointerMoved also uses this list
    /// to request a repaint on every move in these modes.
    /// </summary>
    private static bool UsesHoverPreview(ChartDrawingMode mode) => mode is
        ChartDrawingMode.HorizontalLine or
        ChartDrawingMode.VerticalLine or
        ChartDrawingMode.ChartMarker or
        ChartDrawingMode.FreeHand or
        ChartDrawingMode.AddText or
        ChartDrawingMode.AddLabel;

    /// <summary>
    /// Separate pass for badges on the axes: each drawing's own labels, then the hover badge when
    /// not creating.
    /// </summary>
    public void RenderAxisLabels(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        foreach (var d in _drawings)
            d.DrawAxisLabels(ctx, vp, w, h);

        if (!_isCreating)
            RenderHoverAxisPreview(ctx, vp, w, h);
    }

    /// <summary>
    /// Does not check UsesHoverPreview; the switch itself limits badges to HorizontalLine,
    /// VerticalLine and ChartMarker.
    /// </summary>
    private void RenderHoverAxisPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        if (!_hasHover)
            return;

        var preview = _currentMode == ChartDrawingMode.ChartMarker
            ? Color.Parse("#9B59B6")
            : Color.FromArgb(190, 255, 210, 70);

        switch (_currentMode)
        {
            case ChartDrawingMode.HorizontalLine:
                // Price badge at the hover price; the time badge below uses the hover x truncated
                // to a bar index.
                DrawingLabelHelper.DrawPriceBadge(ctx, w, h, vp.PriceToY(_hoverY, h), _hoverY, preview);
                break;
            case ChartDrawingMode.VerticalLine:
            case ChartDrawingMode.ChartMarker:
                double x = vp.IndexToX((int)_hoverX, w);
                DrawingLabelHelper.DrawTimeBadge(ctx, w, h, x, (int)_hoverX, preview);
                break;
        }
    }

    /// <summary>
    /// Builds a temporary picture of the drawing being created from _startX/_startY and _endX/_endY
    /// on every frame; nothing here is added to _drawings, and modes without a case draw nothing.
    /// </summary>
    private void RenderPreview(DrawingContext ctx, ChartViewport vp, double w, double h)
    {
        // Shared dotted pen and solid brush at alpha 180 for the simpler shapes.
        var col    = Color.FromArgb(180, 128, 128, 128);
        var pen    = new Pen(new SolidColorBrush(col), 1) { DashStyle = DashStyle.Dot };
        var solid  = new SolidColorBrush(col);

        switch (_currentMode)
        {
            case ChartDrawingMode.TrendLine:
            {
                double x1 = vp.IndexToX((int)_startX, w); double y1 = vp.PriceToY(_startY, h);
                double x2 = vp.IndexToX((int)_endX,   w); double y2 = vp.PriceToY(_endY,   h);
                var startPt = new Point(x1, y1);
                var endPt = new Point(x2, y2);
                // A 6 px translucent stroke under the 1.5 px line gives a glow; the start gets a
                // filled dot and the moving end an open ring.
                var highlightPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 220, 38, 38)), 6)
                {
                    LineCap = PenLineCap.Round
                };
                ctx.DrawLine(highlightPen, startPt, endPt);

                var linePen = new Pen(new SolidColorBrush(Color.FromArgb(160, 220, 38, 38)), 1.5)
                {
                    LineCap = PenLineCap.Round
                };
                ctx.DrawLine(linePen, startPt, endPt);

                var endpointBrush = new SolidColorBrush(Color.FromArgb(220, 220, 38, 38));
                var endpointRing = new Pen(endpointBrush, 1.2);
                ctx.DrawEllipse(endpointBrush, null, startPt, 4, 4);
                ctx.DrawEllipse(null, endpointRing, endPt, 4, 4);
                break;
            }
            case ChartDrawingMode.ArrowedLine:
            {
                double ax = vp.IndexToX((int)_startX, w); double ay = vp.PriceToY(_startY, h);
                double bx = vp.IndexToX((int)_endX,   w); double by = vp.PriceToY(_endY,   h);
                ctx.DrawLine(pen, new Point(ax, ay), new Point(bx, by));
                ctx.DrawEllipse(solid, null, new Point(ax, ay), 4, 4);
                // The arrowhead is two 10 px strokes from the tip, each 30 degrees (PI/6) off the
                // reversed line direction. For a rightward line at angle 0 they end at (bx - 8.66,
                // by + 5) and (bx - 8.66, by - 5).
                double angle = Math.Atan2(by - ay, bx - ax);
                double arrowLen = 10;
                var arrowHead1 = new Point(bx - arrowLen * Math.Cos(angle - Math.PI / 6),
                                           by - arrowLen * Math.Sin(angle - Math.PI / 6));
                var arrowHead2 = new Point(bx - arrowLen * Math.Cos(angle + Math.PI / 6),
                                           by - arrowLen * Math.Sin(angle + Math.PI / 6));
                var arrowPen = new Pen(solid);
                ctx.DrawLine(arrowPen, new Point(bx, by), arrowHead1);
                ctx.DrawLine(arrowPen, new Point(bx, by), arrowHead2);
                break;
            }
            case ChartDrawingMode.Ray:
            {
                double sx = vp.IndexToX((int)_startX, w); double sy = vp.PriceToY(_startY, h);
                double ex = vp.IndexToX((int)_endX,   w); double ey = vp.PriceToY(_endY,   h);
                // Extends the line through both points to the right edge at x = w. Example: start
                // (100, 200), end (200, 150), w 800 gives slope -0.5, so py = 200 - 0.5 * 700 =
                // -150, above the top.
                double slope = (ey - sy) / (ex - sx);
                double py    = sy + slope * (w - sx);
                ctx.DrawLine(pen, new Point(sx, sy), new Point(w, py));
                ctx.DrawEllipse(solid, null, new Point(sx, sy), 4, 4);
                ctx.DrawEllipse(null, pen, new Point(ex, ey), 4, 4);
                break;
            }
            case ChartDrawingMode.Rectangle:
            {
                double r1x = vp.IndexToX((int)_startX, w); double r1y = vp.PriceToY(_startY, h);
                double r2x = vp.IndexToX((int)_endX,   w); double r2y = vp.PriceToY(_endY,   h);
                // Corners are normalised with Min and Abs so that dragging up or left still gives
                // a positive size; x from 300 to 100 gives left 100 and width 200.
                double rx  = Math.Min(r1x, r2x), ry  = Math.Min(r1y, r2y);
                var rect = new Rect(rx, ry, Math.Abs(r2x - r1x), Math.Abs(r2y - r1y));
                ctx.DrawRectangle(null, pen, rect);
                break;
            }
            case ChartDrawingMode.Ellipse:
            {
                double e1x = vp.IndexToX((int)_startX, w); double e1y = vp.PriceToY(_startY, h);
                double e2x = vp.IndexToX((int)_endX,   w); double e2y = vp.PriceToY(_endY,   h);
                double ex  = Math.Min(e1x, e2x), ey  = Math.Min(e1y, e2y);
                var ellipse = new Rect(ex, ey, Math.Abs(e2x - e1x), Math.Abs(e2y - e1y));
                // Centre and radii come from the normalised bounding box, so the ellipse is
                // inscribed in the dragged rectangle.
                ctx.DrawEllipse(null, pen, new Point(ellipse.X + ellipse.Width / 2, ellipse.Y + ellipse.Height / 2),
                                                ellipse.Width / 2, ellipse.Height / 2);
                break;
            }
            case ChartDrawingMode.HorizontalLine:
            {
                double hy = vp.PriceToY(_startY, h);
                ctx.DrawLine(pen, new Point(0, hy), new Point(w, hy));
                ctx.DrawEllipse(solid, null, new Point(w / 2, hy), 4, 4);
                DrawingLabelHelper.DrawPriceBadge(ctx, w, h, hy, _startY, Colors.Yellow);
                break;
            }
            case ChartDrawingMode.VerticalLine:
            {
                double vx = vp.IndexToX((int)_startX, w);
                ctx.DrawLine(pen, new Point(vx, 0), new Point(vx, h));
                ctx.DrawEllipse(solid, null, new Point(vx, h / 2), 4, 4);
                DrawingLabelHelper.DrawTimeBadge(ctx, w, h, vx, (int)_startX, Colors.Yellow);
                break;
            }
            case ChartDrawingMode.ChartMarker:
            {
                double cx = vp.IndexToX((int)_startX, w);
                var markerDash = new DashStyle(new[] { 7.0, 4.0 }, 0);
                var markerPen = new Pen(new SolidColorBrush(Color.Parse("#9B59B6")), 1.5, markerDash);
                ctx.DrawLine(markerPen, new Point(cx, 0), new Point(cx, h));
                break;
            }
            case ChartDrawingMode.CycleLine:
            case ChartDrawingMode.AndrewsPitchfork:
            case ChartDrawingMode.Triangle:
            case ChartDrawingMode.ElliottCorrectiveWave:
            case ChartDrawingMode.ElliottMotive:
            case ChartDrawingMode.FibonacciArcs:
            case ChartDrawingMode.FibonacciTimeZone:
            case ChartDrawingMode.GannFan:
            case ChartDrawingMode.GannGrid:
            case ChartDrawingMode.GannLine:
            case ChartDrawingMode.StandardDeviationChannel:
            case ChartDrawingMode.LinearRegressionChannel:
            case ChartDrawingMode.TrendlineByAngle:
            {
                // A throwaway AdvancedTwoPointDrawing with the same color and candle source as the
                // one HandleCreationClick will add, so the preview matches the result.
                new AdvancedTwoPointDrawing(_currentMode, (int)_startX, _startY, (int)_endX, _endY)
                {
                    LineColor = GetAdvancedColor(_currentMode),
                    CandlesProvider = CandlesProvider
                }.Draw(ctx, vp, w, h);
                break;
            }
            case ChartDrawingMode.AddText:
            case ChartDrawingMode.AddLabel:
                break;
            case ChartDrawingMode.FreeHand:
                // The stroke draws itself from the points OnPointerMoved has been appending.
                _activeFreeHand?.Draw(ctx, vp, w, h);
                break;
            case ChartDrawingMode.FibonacciRetracement:
            {
                // Settings mirror the FibonacciRetracements created on the second click.
                var fib = new FibonacciRetracements((int)_startX, _startY, (int)_endX, _endY)
                {
                    LineColor = Color.Parse("#2196F3"), ShowLabels = true, ShowPrices = true
                };
                fib.Draw(ctx, vp, w, h);
                break;
            }
            case ChartDrawingMode.FibonacciFan:
            {
                var fib = new FibonacciFan((int)_startX, _startY, (int)_endX, _endY)
                {
                    LineColor = Color.Parse("#FF9800")
                };
                fib.Draw(ctx, vp, w, h);
                break;
            }
            case ChartDrawingMode.FibonacciProjection:
            {
                // After one click, only the first leg from start to pointer is shown; after the
                // second, the full projection is drawn, with the stored second point fixed and the
                // pointer as the third point.
                if (_clickCount == 1)
                {
                    double x1 = vp.IndexToX((int)_startX, w); double y1 = vp.PriceToY(_startY, h);
                    double x2 = vp.IndexToX((int)_endX, w); double y2 = vp.PriceToY(_endY, h);
                    ctx.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                    ctx.DrawEllipse(solid, null, new Point(x1, y1), 5, 5);
                    ctx.DrawEllipse(null, pen, new Point(x2, y2), 4, 4);
                }
                else if (_clickCount >= 2)
                {
                    var proj = new FibonacciProjection((int)_startX, _startY, (int)_secondX, _secondY,
                        (int)_endX, _endY)
                    {
                        LineColor = Color.Parse("#4CAF50"), ShowLabels = true, ShowPrices = true
                    };
                    proj.Draw(ctx, vp, w, h);
                }
                break;
            }
            case ChartDrawingMode.FibonacciChannel:
            {
                // Same two-stage preview as FibonacciProjection.
                if (_clickCount == 1)
                {
                    double x1 = vp.IndexToX((int)_startX, w); double y1 = vp.PriceToY(_startY, h);
                    double x2 = vp.IndexToX((int)_endX, w); double y2 = vp.PriceToY(_endY, h);
                    ctx.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
                    ctx.DrawEllipse(solid, null, new Point(x1, y1), 5, 5);
                    ctx.DrawEllipse(null, pen, new Point(x2, y2), 4, 4);
                }
                else if (_clickCount >= 2)
                {
                    var ch = new FibonacciChannel((int)_startX, _startY, (int)_secondX, _secondY,
                        (int)_endX, _endY)
                    {
                        LineColor = Color.Parse("#9C27B0"), ShowLabels = true
                    };
                    ch.Draw(ctx, vp, w, h);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Per-tool line color shared by preview and creation so both look the same; a mode without an
    /// entry gets yellow.
    /// </summary>
    internal static Color GetAdvancedColor(ChartDrawingMode mode) => mode switch
    {
        ChartDrawingMode.CycleLine => Color.Parse("#00BCD4"),
        ChartDrawingMode.AndrewsPitchfork => Color.Parse("#FF5722"),
        ChartDrawingMode.Triangle => Color.Parse("#8BC34A"),
        ChartDrawingMode.ElliottCorrectiveWave => Color.Parse("#E91E63"),
        ChartDrawingMode.ElliottMotive => Color.Parse("#F44336"),
        ChartDrawingMode.FibonacciArcs => Color.Parse("#3F51B5"),
        ChartDrawingMode.FibonacciTimeZone => Color.Parse("#009688"),
        ChartDrawingMode.GannFan => Color.Parse("#FFC107"),
        ChartDrawingMode.GannGrid => Color.Parse("#FFEB3B"),
        ChartDrawingMode.GannLine => Color.Parse("#FF9800"),
        ChartDrawingMode.StandardDeviationChannel => Color.Parse("#673AB7"),
        ChartDrawingMode.LinearRegressionChannel => Color.Parse("#795548"),
        ChartDrawingMode.TrendlineByAngle => Color.Parse("#607D8B"),
        _ => Colors.Yellow
    };

    /// <summary>
    /// Non-additive overload: a press replaces the selection instead of toggling it.
    /// </summary>
    public bool OnPointerPressed(double chartX, double chartY, ChartViewport vp,
        double chartW, double chartH)
    {
        return OnPointerPressed(chartX, chartY, vp, chartW, chartH, false);
    }

    /// <summary>
    /// Returns true when the press was consumed by creation, by a handle or by a drawing. Any mode
    /// other than None sends every press to HandleCreationClick and skips selection entirely.
    /// </summary>
    public bool OnPointerPressed(double chartX, double chartY, ChartViewport vp,
        double chartW, double chartH, bool additive)
    {
        if (_currentMode != ChartDrawingMode.None)
            return HandleCreationClick(chartX, chartY);

        // The pointer is converted to pixels with x first truncated to a bar, so hit tests compare
        // against the same bar-aligned positions the drawings are painted at.
        var px = new Point(vp.IndexToX((int)chartX, chartW), vp.PriceToY(chartY, chartH));

        // The selected drawing's handles are tested before any hit test, so a handle can be
        // grabbed even when another drawing is painted over it. Additive presses skip this and
        // only toggle.
        if (!additive && _selectedDrawing != null)
        {
            string handle = GetHandle(px, _selectedDrawing, vp, chartW, chartH);
            if (handle != "")
            {
                _isDragging = true;
                _dragHandle = handle;
                _dragLastX = chartX;
                _dragLastY = chartY;
                return true;
            }
        }

        // Walks from the top of the z-order down; hidden and locked drawings are skipped, so this
        // hit test never picks them.
        for (int i = _drawings.Count - 1; i >= 0; i--)
        {
            var d = _drawings[i];
            if (!d.IsVisible || d.IsLocked) continue;
            if (d.HitTest(px, vp, chartW, chartH))
            {
                // An additive press toggles only this drawing and starts no drag. Unselecting a
                // drawing that is not the primary one changes its flag without raising any event.
                if (additive)
                {
                    d.IsSelected = !d.IsSelected;
                    if (d.IsSelected)
                    {
                        _selectedDrawing = d;
                        DrawingSelected?.Invoke(d);
                    }
                    else if (ReferenceEquals(_selectedDrawing, d))
                    {
                        _selectedDrawing = null;
                        DrawingDeselected?.Invoke();
                    }
                    return true;
                }

                // A plain hit makes this drawing primary and starts a body drag at once, without
                // clearing IsSelected on other drawings.
                d.IsSelected = true;
                _selectedDrawing = d;
                DrawingSelected?.Invoke(_selectedDrawing);
                _isDragging = true;
                _dragHandle = "body";
                _dragLastX = chartX;
                _dragLastY = chartY;
                return true;
            }
        }

        // An empty plain click clears the selection; both paths return false, so the press counts
        // as unhandled.
        if (!additive && HasAnySelection())
        {
            DeselectAll();
            return false;
        }

        return false;
    }

    /// <summary>
    /// Checks the flags as well, because additive clicks can leave drawings flagged IsSelected
    /// while _selectedDrawing is null.
    /// </summary>
    private bool HasAnySelection()
    {
        if (_selectedDrawing != null) return true;
        for (int i = 0; i < _drawings.Count; i++)
            if (_drawings[i].IsSelected) return true;
        return false;
    }

    /// <summary>
    /// Ignores null and drawings this manager does not hold. The added drawing becomes primary, and
    /// earlier flags stay set.
    /// </summary>
    public void AddToSelection(DrawingObject drawing)
    {
        if (drawing == null) return;
        if (!_drawings.Contains(drawing)) return;
        drawing.IsSelected = true;
        _selectedDrawing = drawing;
        DrawingSelected?.Invoke(drawing);
    }

    /// <summary>
    /// Hover coordinates are recorded on every call. Returns true when the move fed a freehand
    /// stroke, a creation preview or a drag, or when the mode shows a hover preview; these branches
    /// are exclusive and checked in this order.
    /// </summary>
    public bool OnPointerMoved(double chartX, double chartY)
    {
        _hasHover = true;
        _hoverX = chartX;
        _hoverY = chartY;

        if (_activeFreeHand != null)
        {
            _activeFreeHand.AddPoint((int)chartX, chartY);
            return true;
        }
        if (_isCreating && _clickCount >= 1)
        {
            _endX = chartX; _endY = chartY;
            return true;
        }
        if (_isDragging && _selectedDrawing != null)
        {
            // Deltas are taken from the last applied position, not from the press point. Only whole
            // bars are applied to x, and the unapplied fraction carries over to the next move.
            double dx = Math.Round(chartX - _dragLastX);
            double dy = chartY - _dragLastY;
            ApplyDrag(_selectedDrawing, _dragHandle, dx, dy);
            // Example: last x 10.0 and pointer 11.4 give dx 1 and a new last x of 11.0; pointer
            // 11.7 then gives Round(0.7) = 1 and a last x of 12.0. Math.Round rounds halves to
            // even, so a step of exactly 0.5 applies nothing.
            _dragLastX += dx;
            _dragLastY = chartY;
            return true;
        }
        if (UsesHoverPreview(_currentMode))
            return true;
        return false;
    }

    /// <summary>
    /// A freehand stroke with at least 2 points is added and finished like any other drawing; a
    /// shorter one is dropped, and the mode stays FreeHand for another attempt.
    /// </summary>
    public bool OnPointerReleased()
    {
        if (_activeFreeHand != null)
        {
            if (_activeFreeHand.PointCount >= 2)
            {
                _drawings.Add(_activeFreeHand);
                _activeFreeHand = null;
                Finish();
            }
            else
            {
                _activeFreeHand = null;
                _isCreating = false;
                _clickCount = 0;
            }
            return true;
        }
        if (_isDragging)
        {
            // Alert lines with an AlertId of 0 or less are moved without the event; anchors are
            // then re-captured for the moved drawing.
            if (_selectedDrawing is AlertLine al && al.AlertId > 0)
                AlertLineDragCompleted?.Invoke(al.AlertId, al.Price);
            CaptureAnchorsForSelected();
            _isDragging = false;
            _dragHandle = "";
            return true;
        }
        return false;
    }


    /// <summary>
    /// Increments the count first, so the value tested below is the number of this click. One-click
    /// tools finish on click 1, two-point tools on click 2 and the two three-point tools on click
    /// 3; FreeHand only starts here and finishes on release.
    /// </summary>
    private bool HandleCreationClick(double chartX, double chartY)
    {
        _clickCount++;

        bool isProjection = _currentMode == ChartDrawingMode.FibonacciProjection ||
                            _currentMode == ChartDrawingMode.FibonacciChannel;

        if (_clickCount == 1)
        {
            // Start and end coincide, so the first preview frame has zero length.
            _startX = chartX; _startY = chartY;
            _endX   = chartX; _endY   = chartY;
            _isCreating = true;

            if (_currentMode == ChartDrawingMode.FreeHand)
            {
                // The press point becomes the stroke's first point; OnPointerReleased needs at
                // least one more before it keeps the stroke.
                _activeFreeHand = new FreeHandDrawing((int)chartX, chartY) { LineColor = Colors.Red };
                return true;
            }

            if (_currentMode == ChartDrawingMode.HorizontalLine)
            {
                _drawings.Add(new HorizontalLine(chartY) { LineColor = Colors.Red });
                Finish();
                return true;
            }
            if (_currentMode == ChartDrawingMode.VerticalLine)
            {
                _drawings.Add(new VerticalLine((int)chartX) { LineColor = Colors.Red });
                Finish();
                return true;
            }
            if (_currentMode == ChartDrawingMode.ChartMarker)
            {
                _drawings.Add(new ChartMarkerLine((int)chartX));
                Finish();
                return true;
            }
            if (_currentMode == ChartDrawingMode.AddText || _currentMode == ChartDrawingMode.AddLabel)
            {
                string sampleText = _currentMode == ChartDrawingMode.AddText ? "Text" : "Label";
                var label = new TextLabel((int)chartX, chartY, sampleText)
                {
                    Text = sampleText,
                    LineColor = Color.Parse("#FFFF00")
                };
                _drawings.Add(label);
                Finish();
                return true;
            }
            // Multi-click tools wait here; the preview then follows the pointer through
            // OnPointerMoved.
            return true;
        }

        if (_clickCount == 2)
        {
            _endX = chartX; _endY = chartY;

            if (isProjection)
            {
                // For three-point tools, the second click is fixed here while _endX/_endY go on
                // tracking the pointer as the third point.
                _secondX = chartX; _secondY = chartY;
                return true;
            }

            // Each case appends one drawing before Finish, which selects whatever is last in
            // _drawings. Cases use the click position, not _endX, as the far point.
            switch (_currentMode)
            {
                case ChartDrawingMode.FibonacciRetracement:
                    _drawings.Add(new FibonacciRetracements((int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = Color.Parse("#2196F3"), ShowLabels = true, ShowPrices = true
                    });
                    break;
                case ChartDrawingMode.FibonacciFan:
                    _drawings.Add(new FibonacciFan((int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = Color.Parse("#FF9800")
                    });
                    break;
                case ChartDrawingMode.TrendLine:
                    _drawings.Add(new TrendLine((int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = Colors.Red
                    });
                    break;
                case ChartDrawingMode.ArrowedLine:
                    _drawings.Add(new TrendLine((int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = Colors.Red
                    });
                    break;
                case ChartDrawingMode.Ray:
                    _drawings.Add(new RayLine((int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = Colors.Red
                    });
                    break;
                case ChartDrawingMode.Rectangle:
                    _drawings.Add(new RectangleDrawing((int)_startX, _startY, (int)chartX, chartY));
                    break;
                case ChartDrawingMode.Ellipse:
                    _drawings.Add(new EllipseDrawing((int)_startX, _startY, (int)chartX, chartY));
                    break;
                case ChartDrawingMode.CycleLine:
                case ChartDrawingMode.AndrewsPitchfork:
                case ChartDrawingMode.Triangle:
                case ChartDrawingMode.ElliottCorrectiveWave:
                case ChartDrawingMode.ElliottMotive:
                case ChartDrawingMode.FibonacciArcs:
                case ChartDrawingMode.FibonacciTimeZone:
                case ChartDrawingMode.GannFan:
                case ChartDrawingMode.GannGrid:
                case ChartDrawingMode.GannLine:
                case ChartDrawingMode.StandardDeviationChannel:
                case ChartDrawingMode.LinearRegressionChannel:
                case ChartDrawingMode.TrendlineByAngle:
                    _drawings.Add(new AdvancedTwoPointDrawing(_currentMode, (int)_startX, _startY, (int)chartX, chartY)
                    {
                        LineColor = GetAdvancedColor(_currentMode),
                        CandlesProvider = CandlesProvider
                    });
                    break;
            }
            Finish();
            return true;
        }

        // Third click of FibonacciProjection or FibonacciChannel: the start, the stored second
        // point and this click define the drawing. Any other click count returns false below.
        if (_clickCount == 3 && isProjection)
        {
            switch (_currentMode)
            {
                case ChartDrawingMode.FibonacciProjection:
                    _drawings.Add(new FibonacciProjection((int)_startX, _startY, (int)_secondX, _secondY,
                        (int)chartX, chartY)
                    {
                        LineColor = Color.Parse("#4CAF50"), ShowLabels = true, ShowPrices = true
                    });
                    break;
                case ChartDrawingMode.FibonacciChannel:
                    _drawings.Add(new FibonacciChannel((int)_startX, _startY, (int)_secondX, _secondY,
                        (int)chartX, chartY)
                    {
                        LineColor = Color.Parse("#9C27B0"), ShowLabels = true
                    });
                    break;
            }
            Finish();
            return true;
        }

        return false;
    }


    /// <summary>
    /// Ends creation: the newest drawing becomes the only selection and has its anchors captured,
    /// then DrawingCompleted fires and the mode returns to None, so each activation of a tool makes
    /// one drawing. Listeners may see DrawingDeselected before DrawingSelected.
    /// </summary>
    private void Finish()
    {
        _isCreating = false;
        _clickCount = 0;

        if (_drawings.Count > 0)
        {
            DeselectAll();
            var last = _drawings[^1];
            last.IsSelected = true;
            _selectedDrawing = last;
            CaptureAnchorsFor(last);
            DrawingSelected?.Invoke(last);
        }

        DrawingCompleted?.Invoke();
        _currentMode = ChartDrawingMode.None;
    }

    /// <summary>
    /// Clears every flag, but DrawingDeselected fires only when there was a primary selection.
    /// </summary>
    public void DeselectAll()
    {
        foreach (var d in _drawings)
            d.IsSelected = false;
        if (_selectedDrawing != null)
        {
            _selectedDrawing = null;
            DrawingDeselected?.Invoke();
        }
    }

    /// <summary>
    /// Removes only the primary drawing; DeselectAll also clears the flags on any others, which
    /// stay in the list.
    /// </summary>
    public void RemoveSelected()
    {
        if (_selectedDrawing == null) return;
        var d = _selectedDrawing;
        DeselectAll();
        _drawings.Remove(d);
    }

    /// <summary>
    /// Returns whether the drawing was in the list. The event fires only when it was the primary
    /// selection; otherwise only its flag is cleared.
    /// </summary>
    public bool Remove(DrawingObject? drawing)
    {
        if (drawing == null) return false;
        if (ReferenceEquals(_selectedDrawing, drawing))
            DeselectAll();
        else
            drawing.IsSelected = false;
        return _drawings.Remove(drawing);
    }

    /// <summary>
    /// The ToList snapshot lets the list change while iterating. DrawingDeselected fires at most
    /// once, and only when the primary selection is among those removed; the return value is how
    /// many were removed.
    /// </summary>
    public int RemoveAllSelected()
    {
        var toRemove = _drawings.Where(d => d.IsSelected).ToList();
        if (toRemove.Count == 0) return 0;
        if (_selectedDrawing != null && toRemove.Contains(_selectedDrawing))
            DeselectAll();
        foreach (var d in toRemove)
        {
            d.IsSelected = false;
            _drawings.Remove(d);
        }
        return toRemove.Count;
    }

    /// <summary>
    /// Removes the tail of the z-order, the most recently added drawing, whatever its type.
    /// </summary>
    public bool RemoveLast()
    {
        if (_drawings.Count == 0) return false;
        if (ReferenceEquals(_drawings[^1], _selectedDrawing))
            DeselectAll();
        _drawings.RemoveAt(_drawings.Count - 1);
        return true;
    }
    /// <summary>
    /// Maps a pixel point to the handle of d within 8 px of it, checking in order so the first
    /// match wins when two points lie within 8 px. For three-point types the second point is
    /// "middle" and the third is "end". Types without a case return "", so a press on them falls
    /// through to the body hit test.
    /// </summary>
    private static string GetHandle(Point px, DrawingObject d,
        ChartViewport vp, double w, double h)
    {
        switch (d)
        {
            case FibonacciRetracements fib:
                if (Dist(px, vp.IndexToX(fib.StartIndex, w), vp.PriceToY(fib.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(fib.EndIndex, w), vp.PriceToY(fib.EndPrice, h)) < 8) return "end";
                break;
            case FibonacciFan fan:
                if (Dist(px, vp.IndexToX(fan.StartIndex, w), vp.PriceToY(fan.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(fan.EndIndex, w), vp.PriceToY(fan.EndPrice, h)) < 8) return "end";
                break;
            case FibonacciProjection proj:
                if (Dist(px, vp.IndexToX(proj.StartIndex, w), vp.PriceToY(proj.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(proj.EndIndex, w), vp.PriceToY(proj.EndPrice, h)) < 8) return "middle";
                if (Dist(px, vp.IndexToX(proj.ThirdIndex, w), vp.PriceToY(proj.ThirdPrice, h)) < 8) return "end";
                break;
            case FibonacciChannel ch:
                if (Dist(px, vp.IndexToX(ch.StartIndex, w), vp.PriceToY(ch.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(ch.EndIndex, w), vp.PriceToY(ch.EndPrice, h)) < 8) return "middle";
                if (Dist(px, vp.IndexToX(ch.ThirdIndex, w), vp.PriceToY(ch.ThirdPrice, h)) < 8) return "end";
                break;
            case TrendLine tl:
                if (Dist(px, vp.IndexToX(tl.StartIndex, w), vp.PriceToY(tl.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(tl.EndIndex, w), vp.PriceToY(tl.EndPrice, h)) < 8) return "end";
                break;
            case RayLine rl:
                if (Dist(px, vp.IndexToX(rl.StartIndex, w), vp.PriceToY(rl.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(rl.EndIndex, w), vp.PriceToY(rl.EndPrice, h)) < 8) return "end";
                break;
            case RectangleDrawing rect:
                if (Dist(px, vp.IndexToX(rect.StartIndex, w), vp.PriceToY(rect.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(rect.EndIndex, w), vp.PriceToY(rect.EndPrice, h)) < 8) return "end";
                break;
            case EllipseDrawing el:
                if (Dist(px, vp.IndexToX(el.StartIndex, w), vp.PriceToY(el.StartPrice, h)) < 8) return "start";
                if (Dist(px, vp.IndexToX(el.EndIndex, w), vp.PriceToY(el.EndPrice, h)) < 8) return "end";
                break;
            case TextLabel txt:
                // The text anchor yields a body move; the resize handle is tested second.
                if (Dist(px, vp.IndexToX(txt.BarIndex, w), vp.PriceToY(txt.Price, h)) < 8) return "body";
                if (txt.HitTestResizeHandle(px, vp, w, h))
                    return "resize";
                break;
            case FreeHandDrawing fh:
                // A freehand stroke has no endpoint handles; any hit on it is a body drag.
                if (fh.HitTest(px, vp, w, h)) return "body";
                break;
        }
        return "";
    }

    /// <summary>
    /// Drag deltas arrive in chart units: dx in bar-index units, dy in price. dx is rounded per
    /// call, and the caller carries any unapplied fraction, while prices
    /// follow exactly. Example: dx 1.6 moves indices by 2 bars.
    /// </summary>
    private static void ApplyDrag(DrawingObject d, string handle, double dx, double dy)
    {
        // dx already arrives whole from OnPointerMoved, so this rounding leaves it unchanged
        // there.
        int idxDx = (int)Math.Round(dx);

        // The first matching type test wins, so if one of these types derives from another, the
        // order of tests decides the branch. Any handle other than the named ones, such as "body",
        // moves every point by the same delta, and a drawing matching no test is left unchanged.
        if (d is FibonacciRetracements fib)
        {
            if (handle == "start") { fib.StartIndex += idxDx; fib.StartPrice += dy; }
            else if (handle == "end") { fib.EndIndex += idxDx; fib.EndPrice += dy; }
            else { fib.StartIndex += idxDx; fib.EndIndex += idxDx; fib.StartPrice += dy; fib.EndPrice += dy; }
        }
        else if (d is FibonacciFan fan)
        {
            if (handle == "start") { fan.StartIndex += idxDx; fan.StartPrice += dy; }
            else if (handle == "end") { fan.EndIndex += idxDx; fan.EndPrice += dy; }
            else { fan.StartIndex += idxDx; fan.EndIndex += idxDx; fan.StartPrice += dy; fan.EndPrice += dy; }
        }
        else if (d is FibonacciProjection proj)
        {
            if (handle == "start") { proj.StartIndex += idxDx; proj.StartPrice += dy; }
            else if (handle == "middle") { proj.EndIndex += idxDx; proj.EndPrice += dy; }
            else if (handle == "end") { proj.ThirdIndex += idxDx; proj.ThirdPrice += dy; }
            else
            {
                proj.StartIndex += idxDx; proj.EndIndex += idxDx; proj.ThirdIndex += idxDx;
                proj.StartPrice += dy; proj.EndPrice += dy; proj.ThirdPrice += dy;
            }
        }
        else if (d is FibonacciChannel ch)
        {
            if (handle == "start") { ch.StartIndex += idxDx; ch.StartPrice += dy; }
            else if (handle == "middle") { ch.EndIndex += idxDx; ch.EndPrice += dy; }
            else if (handle == "end") { ch.ThirdIndex += idxDx; ch.ThirdPrice += dy; }
            else
            {
                ch.StartIndex += idxDx; ch.EndIndex += idxDx; ch.ThirdIndex += idxDx;
                ch.StartPrice += dy; ch.EndPrice += dy; ch.ThirdPrice += dy;
            }
        }
        else if (d is TrendLine tl)
        {
            if (handle == "start") { tl.StartIndex += idxDx; tl.StartPrice += dy; }
            else if (handle == "end") { tl.EndIndex += idxDx; tl.EndPrice += dy; }
            else { tl.StartIndex += idxDx; tl.EndIndex += idxDx; tl.StartPrice += dy; tl.EndPrice += dy; }
        }
        else if (d is RayLine rl)
        {
            if (handle == "start") { rl.StartIndex += idxDx; rl.StartPrice += dy; }
            else if (handle == "end") { rl.EndIndex += idxDx; rl.EndPrice += dy; }
            else { rl.StartIndex += idxDx; rl.EndIndex += idxDx; rl.StartPrice += dy; rl.EndPrice += dy; }
        }
        else if (d is RectangleDrawing rect)
        {
            if (handle == "start") { rect.StartIndex += idxDx; rect.StartPrice += dy; }
            else if (handle == "end") { rect.EndIndex += idxDx; rect.EndPrice += dy; }
            else { rect.StartIndex += idxDx; rect.EndIndex += idxDx; rect.StartPrice += dy; rect.EndPrice += dy; }
        }
        else if (d is EllipseDrawing el)
        {
            if (handle == "start") { el.StartIndex += idxDx; el.StartPrice += dy; }
            else if (handle == "end") { el.EndIndex += idxDx; el.EndPrice += dy; }
            else { el.StartIndex += idxDx; el.EndIndex += idxDx; el.StartPrice += dy; el.EndPrice += dy; }
        }
        else if (d is AlertLine al)
        {
            // Only the price moves; the bar delta is ignored.
            al.Price += dy;
        }
        else if (d is HorizontalLine hl)
        {
            hl.Price += dy;
        }
        else if (d is VerticalLine vl)
        {
            // Only the bar moves; the price delta is ignored.
            vl.BarIndex += idxDx;
        }
        else if (d is ChartMarkerLine cpl)
        {
            cpl.BarIndex += idxDx;
        }
        else if (d is TextLabel txt)
        {
            if (handle == "body") { txt.BarIndex += idxDx; txt.Price += dy; }
            else if (handle == "resize")
            {
                // Resize grows the font by half the price delta, clamped to 6..72. Example: size
                // 12 with dy 4 gives 14, and size 70 with dy 10 gives 72.
                txt.FontSize = Math.Max(6, Math.Min(72, txt.FontSize + dy * 0.5));
            }
        }
        else if (d is FreeHandDrawing fh)
        {
            // Delegates the whole-bar and price shift to the stroke itself.
            fh.MoveBy(idxDx, dy);
        }
    }

    /// <summary>
    /// Euclidean distance in pixels between p and (x, y), compared against the 8 px handle radius.
    /// </summary>
    private static double Dist(Point p, double x, double y)
        => Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
}
