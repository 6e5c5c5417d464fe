/*
 * Handles pointer input for the stock chart and draws the bid and ask price lines and the
 * chart-shift marker. A press hit-tests regions in a fixed order: the shift marker, the price
 * axis, the time axis, position lines, measure mode, drawing tools and then panning. It sets one
 * mode flag plus its start values and captures the pointer. Each move reads those flags in a
 * similar priority and updates the viewport, ChartShiftBars or drawing state, then requests a
 * redraw. The layout rectangles come from EffectiveYScaleWidth and EffectiveXScaleHeight once
 * EnsureAxisMetrics has run for the current theme.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart
{
    /// <summary>
    /// Main stock chart control with candlestick rendering and interactions
    /// </summary>
    public partial class StockChart : Control
    {
        /// <summary>
        /// Draws a horizontal line at the last candle's close, which serves as the bid, plus a
        /// filled price tag over the price axis. Nothing is drawn when there are no candles or the
        /// price maps outside the plot vertically.
        /// </summary>
        private void DrawBidPriceLine(DrawingContext context, Rect chartRect, Rect yScaleRect, ChartTheme theme)
        {
            if (Candles.Count == 0) return;

            double yValue = Candles[Candles.Count - 1].Close;
            var brush = _bidLineBrush;
            var pen = _bidLinePen;
            double lineY = _viewport.PriceToY(yValue, chartRect.Height);
            // Both the line and the tag are skipped when the price is scrolled off the plot, so
            // the tag never floats over an unrelated part of the axis.
            if (lineY < chartRect.Top || lineY > chartRect.Bottom) return;

            context.DrawLine(pen,
                new Point(chartRect.Left, lineY),
                new Point(chartRect.Right, lineY));

            // Tags use a font one point larger than the crosshair label; until that size is
            // measured, 10 stands in as the font size.
            double fontSize = _effCrosshairFontSize > 0 ? _effCrosshairFontSize + 1.0 : 10.0;

            var priceText = new FormattedText(
                FormatPrice(yValue),
                global::System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _manropeTypeface,
                fontSize,
                Brushes.White);

            // The tag is at least 12 px tall and otherwise 2 px taller than the text on each side;
            // the overhang is about half that height, kept between 6 and 10.
            double tagHeight = Math.Max(12, priceText.Height + 4);
            // Example: text 40 px wide and 14 px tall gives a tagHeight of 18, an overhang of
            // clamp(9.9, 6, 10) = 9.9 and tagContentW 48. With a 60 px axis, axisW is max(21.9,
            // 69.9) = 69.9, so tagW is min(57.9, 69.9) = 57.9.
            double tagOverhang = Math.Clamp(tagHeight * 0.55, 6.0, 10.0);
            double arrowSize = 2.0;
            double tagContentW = priceText.Width + 8.0;
            // The tag's width is capped at the axis width plus the overhang, so a long price
            // string can't run past the control's right edge.
            double axisW = Math.Max(tagOverhang + 12.0, yScaleRect.Width + tagOverhang);
            double tagW = Math.Min(tagOverhang + tagContentW, axisW);
            // The tag starts tagOverhang pixels left of the axis, so its pointed end pokes into
            // the plot and touches the line.
            double tagX = yScaleRect.Left - tagOverhang;
            double tagY = lineY - tagHeight / 2.0;

            // The outline runs clockwise from the top of the pointed end. It has a straight top,
            // rounded top-right and bottom-right corners of radius arrowSize, and a straight
            // bottom, then returns to the point at (tagX, lineY).
            var geo = new StreamGeometry();
            using (var gctx = geo.Open())
            {
                double x = tagX, y = tagY, w = tagW, h = tagHeight, r = arrowSize;
                double ay = lineY;
                gctx.BeginFigure(new Point(x + tagOverhang, y), true);
                gctx.LineTo(new Point(x + w - r, y));
                gctx.ArcTo(new Point(x + w, y + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                gctx.LineTo(new Point(x + w, y + h - r));
                gctx.ArcTo(new Point(x + w - r, y + h), new Size(r, r), 0, false, SweepDirection.Clockwise);
                gctx.LineTo(new Point(x + tagOverhang, y + h));
                gctx.LineTo(new Point(x, ay));
                gctx.EndFigure(true);
            }
            context.DrawGeometry(brush, null, geo);

            // The text is centred in the rectangular part of the tag, to the right of the pointed
            // end, and centred vertically.
            double textX = tagX + tagOverhang + (tagContentW - priceText.Width) / 2.0;
            double textY = tagY + (tagHeight - priceText.Height) / 2.0;
            context.DrawText(priceText, new Point(textX, textY));
        }

        /// <summary>
        /// Draws the ask line and tag with the same geometry as the bid tag. Nothing is drawn when
        /// AskPrice is zero or negative, there are no candles, or the price maps outside the plot.
        /// </summary>
        private void DrawAskPriceLine(DrawingContext context, Rect chartRect, Rect yScaleRect)
        {
            double ask = AskPrice;
            if (ask <= 0 || Candles.Count == 0) return;

            double bid = Candles[Candles.Count - 1].Close;
            double yValue;
            // The ask is drawn at its own price only when it is above the bid. Otherwise the line
            // goes above the bid by the size of the gap, so an ask below the bid is mirrored to
            // bid + (bid - ask).
            if (ask > bid)
            {
                yValue = ask;
            }
            else
            {
                double spread = Math.Abs(ask - bid);
                // When ask equals bid, the gap is one unit at the last of PriceDigits decimal
                // places (at least one place), so the two lines never overlap.
                if (spread <= 0) spread = Math.Pow(10, -Math.Max(PriceDigits, 1));
                // Example: PriceDigits 5 with ask equal to bid gives a spread of 10^-5 = 0.00001,
                // so the ask line sits one point above the bid line.
                yValue = bid + spread;
            }

            var brush = _askLineBrush;
            var pen = _askLinePen;
            double lineY = _viewport.PriceToY(yValue, chartRect.Height);
            if (lineY < chartRect.Top || lineY > chartRect.Bottom) return;

            context.DrawLine(pen,
                new Point(chartRect.Left, lineY),
                new Point(chartRect.Right, lineY));

            double fontSize = _effCrosshairFontSize > 0 ? _effCrosshairFontSize + 1.0 : 10.0;

            var priceText = new FormattedText(
                FormatPrice(yValue),
                global::System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _manropeTypeface,
                fontSize,
                Brushes.White);

            double tagHeight = Math.Max(12, priceText.Height + 4);
            double tagOverhang = Math.Clamp(tagHeight * 0.55, 6.0, 10.0);
            double arrowSize = 2.0;
            double tagContentW = priceText.Width + 8.0;
            double axisW = Math.Max(tagOverhang + 12.0, yScaleRect.Width + tagOverhang);
            double tagW = Math.Min(tagOverhang + tagContentW, axisW);
            double tagX = yScaleRect.Left - tagOverhang;
            double tagY = lineY - tagHeight / 2.0;

            var geo = new StreamGeometry();
            using (var gctx = geo.Open())
            {
                double x = tagX, y = tagY, w = tagW, h = tagHeight, r = arrowSize;
                double ay = lineY;
                gctx.BeginFigure(new Point(x + tagOverhang, y), true);
                gctx.LineTo(new Point(x + w - r, y));
                gctx.ArcTo(new Point(x + w, y + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                gctx.LineTo(new Point(x + w, y + h - r));
                gctx.ArcTo(new Point(x + w - r, y + h), new Size(r, r), 0, false, SweepDirection.Clockwise);
                gctx.LineTo(new Point(x + tagOverhang, y + h));
                gctx.LineTo(new Point(x, ay));
                gctx.EndFigure(true);
            }
            context.DrawGeometry(brush, null, geo);

            double textX = tagX + tagOverhang + (tagContentW - priceText.Width) / 2.0;
            double textY = tagY + (tagHeight - priceText.Height) / 2.0;
            context.DrawText(priceText, new Point(textX, textY));
        }

        /// <summary>
        /// Returns the resting x position of the chart-shift marker. With no candles it is
        /// ShiftMarkerRightMargin pixels from the plot's right edge.
        /// </summary>
        private double GetShiftMarkerX(Rect chartRect)
        {
            if (Candles.Count == 0)
                return chartRect.Right - ShiftMarkerRightMargin;

            var theme = ChartTheme ?? ChartTheme.Dark;
            int lastCandleIdx = Candles.Count - 1;
            double lastXCenter = _viewport.IndexToX(lastCandleIdx, chartRect.Width, theme.YScaleWidth);
            // The marker follows the centre of the last candle but never moves within
            // 10 px of the plot's left edge.
            return Math.Max(lastXCenter, chartRect.Left + 10);
        }

        /// <summary>
        /// Draws the chart-shift marker as a downward triangle at the top of the plot, 2 ×
        /// ShiftMarkerSize wide and 8.4 px tall. It is skipped with no candles or when the marker
        /// falls outside the plot horizontally.
        /// </summary>
        private void DrawChartShift(DrawingContext context, Rect chartRect)
        {
            if (Candles.Count == 0) return;

            // While dragging, the marker follows the pointer, kept between 10 px from the left
            // edge and ShiftMarkerDragRightMargin from the right. Otherwise it sits at the last
            // candle.
            double markerX = _isShiftMarkerDragging
                ? Math.Clamp(_shiftMarkerDragX, chartRect.Left + 10, chartRect.Right - ShiftMarkerDragRightMargin)
                : GetShiftMarkerX(chartRect);

            if (markerX < chartRect.Left || markerX > chartRect.Right) return;

            // During a drag, a dashed vertical line marks where the marker rests, which is the
            // last candle position for the shift currently applied.
            if (_isShiftMarkerDragging)
            {
                double lastMarkerX = GetShiftMarkerX(chartRect);
                context.DrawLine(_shiftDashedPen,
                    new Point(lastMarkerX, chartRect.Top),
                    new Point(lastMarkerX, chartRect.Bottom));
            }

            var brush = _isShiftMarkerDragging ? _shiftMarkerActiveBrush : _shiftMarkerBrush;
            var geo = new StreamGeometry();
            using (var gctx = geo.Open())
            {
                gctx.BeginFigure(new Point(markerX - ShiftMarkerSize, chartRect.Top), true);
                gctx.LineTo(new Point(markerX + ShiftMarkerSize, chartRect.Top));
                gctx.LineTo(new Point(markerX, chartRect.Top + 8.4));
                gctx.EndFigure(true);
            }
            context.DrawGeometry(brush, null, geo);
        }

        /// <summary>
        /// Returns the hit area used to grab the shift marker. It is 4 px wider than the drawn
        /// triangle on each side and 18.5 px tall, so the marker is easier to hit than it looks.
        /// With no candles it is an empty Rect, which contains no point.
        /// </summary>
        private Rect GetShiftMarkerRect()
        {
            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double yScaleW = EffectiveYScaleWidth;
            double xScaleH = EffectiveXScaleHeight;
            var chartRect = new Rect(0, 0, Bounds.Width - yScaleW, Bounds.Height - xScaleH);
            if (Candles.Count == 0) return new Rect();

            double markerX = GetShiftMarkerX(chartRect);
            return new Rect(markerX - ShiftMarkerSize - 4, chartRect.Top, ShiftMarkerSize + ShiftMarkerSize + 8, 18.5);
        }

        /// <summary>
        /// The highest end index the viewport may reach: all candles plus the empty bars reserved
        /// by the chart shift. For example, 500 candles with a shift of 10 gives 510.
        /// </summary>
        private int MaxEndIndex
        {
            get => Candles.Count + ChartShiftBars;
        }

        /// <summary>
        /// Keeps a price range between MinYZoomFactor and MaxYZoomFactor times _autoScaleRange,
        /// resizing it around its own midpoint. If _autoScaleRange is not positive, the range is
        /// left unchanged.
        /// </summary>
        private void ClampYAxisRange(ref double newMin, ref double newMax)
        {
            if (_autoScaleRange <= 0) return;
            double currentRange = newMax - newMin;
            double minRange = _autoScaleRange * MinYZoomFactor;
            double maxRange = _autoScaleRange * MaxYZoomFactor;

            // Example: if minRange works out to 2 and the range is 99.5 to 100.5, the midpoint
            // stays at 100 and the range becomes 99 to 101.
            if (currentRange < minRange)
            {
                double mid = (newMin + newMax) / 2.0;
                newMin = mid - minRange / 2.0;
                newMax = mid + minRange / 2.0;
            }
            else if (currentRange > maxRange)
            {
                double mid = (newMin + newMax) / 2.0;
                newMin = mid - maxRange / 2.0;
                newMax = mid + maxRange / 2.0;
            }
        }

        /// <summary>
        /// The price axis strip runs down the right edge of the control and stops above the time
        /// axis.
        /// </summary>
        private Rect GetYScaleRect()
        {
            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double yScaleW = EffectiveYScaleWidth;
            double xScaleH = EffectiveXScaleHeight;
            return new Rect(Bounds.Width - yScaleW, 0, yScaleW, Bounds.Height - xScaleH);
        }

        /// <summary>
        /// Does not call EnsureAxisMetrics itself. In the handlers here it runs after GetChartRect
        /// and GetYScaleRect have already done so for the current theme.
        /// </summary>
        private Rect GetXScaleRect()
        {
            double yScaleW = EffectiveYScaleWidth;
            double xScaleH = EffectiveXScaleHeight;
            return new Rect(0, Bounds.Height - xScaleH, Bounds.Width - yScaleW, xScaleH);
        }

        /// <summary>
        /// The plot area is the control minus the axis strips, floored at zero so a control smaller
        /// than its axes yields an empty rectangle rather than negative sizes.
        /// </summary>
        private Rect GetChartRect()
        {
            var theme = ChartTheme ?? ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            double yScaleW = EffectiveYScaleWidth;
            double xScaleH = EffectiveXScaleHeight;
            return new Rect(0, 0, Math.Max(0, Bounds.Width - yScaleW), Math.Max(0, Bounds.Height - xScaleH));
        }

        /// <summary>
        /// A right-click hits position lines first, then drawings, and raises the matching event. A
        /// left-click starts at most one interaction, chosen by the order of the checks below. Each
        /// branch returns once it claims the press.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            // Right-click handling
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                // The right-click branch sizes the plot from the theme's YScaleWidth and
                // XScaleHeight, counting the time axis only when ShowXAxis is set.
                var rightPos = e.GetPosition(this);
                var rightTheme = ChartTheme ?? ChartTheme.Dark;
                double abxs = ShowXAxis ? rightTheme.XScaleHeight : 0;
                var abrc = new Rect(0, 0, Bounds.Width - rightTheme.YScaleWidth, Bounds.Height - abxs);

                if (abrc.Contains(rightPos))
                {
                    // Check position line first (higher priority)
                    var hitLine = HitTestPositionLine(rightPos.Y, abrc.Height);
                    if (hitLine != null)
                    {
                        // Stop-loss and take-profit lines raise PositionLineRightClicked with the
                        // pointer position so a menu can be shown there. The entry line raises the
                        // same event just below.
                        if (hitLine.LineType == PositionOverlayLineType.StopLoss || hitLine.LineType == PositionOverlayLineType.TakeProfit)
                        {
                            PositionLineRightClicked?.Invoke(this, new PositionLineRightClickedEventArgs
                            {
                                Ticket = hitLine.Ticket,
                                LineType = hitLine.LineType,
                                Price = hitLine.Price,
                                IsBuy = hitLine.IsBuy,
                                IsPendingOrder = hitLine.IsPendingOrder,
                                ScreenPosition = rightPos
                            });
                            e.Handled = true;
                            return;
                        }
                    }

                    // Entry line right-click
                    if (hitLine != null && hitLine.LineType == PositionOverlayLineType.EntryPrice)
                    {
                        PositionLineRightClicked?.Invoke(this, new PositionLineRightClickedEventArgs
                        {
                            Ticket = hitLine.Ticket,
                            LineType = hitLine.LineType,
                            Price = hitLine.Price,
                            IsBuy = hitLine.IsBuy,
                            IsPendingOrder = hitLine.IsPendingOrder,
                            ScreenPosition = rightPos
                        });
                        e.Handled = true;
                        return;
                    }

                    // Check drawing objects
                    double rightIndex = _viewport.XToIndex(rightPos.X, abrc.Width, rightTheme.YScaleWidth);
                    double rightPrice = _viewport.YToPrice(rightPos.Y, abrc.Height);
                    // A drawing hit by right-click is selected before DrawingRightClicked is
                    // raised, so it is shown selected while its menu is open. If nothing is hit,
                    // the press falls through to the left-button check.
                    var hitDrawing = HitTestDrawingForContextMenu(rightIndex, rightPrice, abrc.Width, abrc.Height);
                    if (hitDrawing != null)
                    {
                        if (!hitDrawing.IsSelected)
                            hitDrawing.IsSelected = true;
                        InvalidateVisual();
                        DrawingRightClicked?.Invoke(this, new DrawingRightClickedEventArgs
                        {
                            Drawing = hitDrawing,
                            ScreenPosition = rightPos
                        });
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Left-click handling only from here on
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            var position = e.GetPosition(this);
            var theme = ChartTheme ?? ChartTheme.Dark;

            var chartRect = GetChartRect();
            var yScaleRect = GetYScaleRect();
            var xScaleRect = GetXScaleRect();

            // Check Shift marker drag start
            var shiftRect = GetShiftMarkerRect();
            // The shift drag saves the current shift and the visible bar count, because each move
            // rebuilds the viewport from these saved values.
            if (shiftRect.Contains(position))
            {
                _isShiftMarkerDragging = true;
                _shiftDragStartX = position.X;
                _shiftDragStartBars = ChartShiftBars;
                _shiftMarkerDragX = position.X;
                _shiftDragVisibleCount = _viewport.EndIndex - _viewport.StartIndex;
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
                e.Pointer.Capture(this);
                return;
            }

            // Y-axis drag start
            if (yScaleRect.Contains(position))
            {
                // The axis drags save the starting viewport, so zoom is always computed from where
                // the drag began rather than adding up step by step.
                _isYAxisDragging = true;
                _yAxisDragStartY = position.Y;
                _yAxisDragStartMinPrice = _viewport.MinPrice;
                _yAxisDragStartMaxPrice = _viewport.MaxPrice;
                e.Pointer.Capture(this);
                return;
            }

            // X-axis drag start
            if (xScaleRect.Contains(position))
            {
                _isXAxisDragging = true;
                _xAxisDragStartX = position.X;
                _xAxisDragStartStartIndex = _viewport.StartIndex;
                _xAxisDragStartEndIndex = _viewport.EndIndex;
                e.Pointer.Capture(this);
                return;
            }

            // Check position line click (priority #1)
            if (chartRect.Contains(position))
            {
                var hitLine = HitTestPositionLine(position.Y, chartRect.Height);
                // Pressing a draggable line, or the entry line, only arms a drag. The line's price
                // doesn't change until the pointer moves PositionLineDragThresholdPx vertically,
                // so a plain click leaves it in place.
                if (hitLine != null && (hitLine.IsDraggable || hitLine.LineType == PositionOverlayLineType.EntryPrice))
                {
                    _draggedPositionLine = hitLine;
                    _draggedPositionLineOriginalPrice = hitLine.Price;
                    _draggedPositionLinePrice = hitLine.Price;
                    _positionLineDragStartPoint = position;
                    _positionLineDragActivated = false;
                    _isPositionLineDragging = false;
                    Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                    e.Pointer.Capture(this);
                    e.Handled = true;
                    return;
                }
            }

            // Crosshair measure mode: start drag
            if (IsCrosshairMeasureMode && chartRect.Contains(position))
            {
                // Measure mode records the start point in bar index and price. The end starts
                // equal to it and is updated on each move.
                _measureStartIndex = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                _measureStartPrice = _viewport.YToPrice(position.Y, chartRect.Height);
                _measureEndIndex = _measureStartIndex;
                _measureEndPrice = _measureStartPrice;
                _crosshairMeasureDragging = true;
                Cursor = new Cursor(StandardCursorType.Cross);
                e.Pointer.Capture(this);
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // Drawing tool or pan/crosshair in chart rect
            if (chartRect.Contains(position))
            {
                // Check drawing tool FIRST (before pan/crosshair)
                double drawIndex = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                double drawPrice = _viewport.YToPrice(position.Y, chartRect.Height);
                bool wasCreating = _drawingManager.IsCreating;
                // Meta is accepted along with Control so the modifier works with either key.
                bool ctrlHeld = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
                // The drawing manager gets the press first. If it consumes it, panning doesn't
                // start. The pointer is captured only for freehand drawing, which needs moves
                // outside the plot.
                if (_drawingManager.OnPointerPressed(drawIndex, drawPrice, _viewport, chartRect.Width, chartRect.Height, ctrlHeld))
                {
                    if (_drawingManager.IsFreeHandCreating)
                    {
                        e.Pointer.Capture(this);
                    }
                    InvalidateVisual();
                    e.Handled = true;
                    if (wasCreating && !_drawingManager.IsCreating)
                    {
                        InvalidateVisual();
                    }
                    return;
                }

                // A press on empty plot area starts panning and hides the crosshair until the pan
                // ends.
                _isPanning = true;
                _lastMousePosition = position;
                _showCrosshair = false;
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
                e.Pointer.Capture(this);
            }
        }

        /// <summary>
        /// Continues whichever interaction the press started, checking in the order shift marker,
        /// measure, position line, price axis, time axis, drawing tool and pan. With nothing active
        /// it updates the hover cursor, tooltip, crosshair and OHLC text.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var position = e.GetPosition(this);
            var theme = ChartTheme ?? ChartTheme.Dark;

            var chartRect = GetChartRect();
            var yScaleRect = GetYScaleRect();
            var xScaleRect = GetXScaleRect();

            // The hovered line is cleared on every move and set again only when the pointer is
            // still over a stop-loss or take-profit line.
            _hoveredPositionLine = null; // Reset hover each move

            // Handle Shift marker dragging
            if (_isShiftMarkerDragging)
            {
                _shiftMarkerDragX = position.X;
                // Turns the pointer x into a shift: the number of empty bars between the bar under
                // the pointer and the right end of a window holding the saved visible count.
                // Spacing is at least 1 px.
                double dragBarSpacing = chartRect.Width / _shiftDragVisibleCount;
                if (dragBarSpacing < 1) dragBarSpacing = 1;
                // Example: an 800 px plot with 100 visible bars has 8 px spacing. At x = 700,
                // round(99 - 696 / 8) = 12, and the result is clamped to 0..66, which is two
                // thirds of 100.
                int newShift = (int)Math.Round((_shiftDragVisibleCount - 1) - (position.X - dragBarSpacing / 2.0) / dragBarSpacing);
                int minShift = 0;
                int maxShift = Math.Max(0, _shiftDragVisibleCount * 2 / 3);
                newShift = Math.Clamp(newShift, minShift, maxShift);
                ChartShiftBars = newShift;
                // The viewport is rebuilt so its end includes the new empty bars while keeping the
                // visible count, unless the start would go below 0.
                int newMaxEnd = Candles.Count + ChartShiftBars;
                int newMinStart = Math.Max(0, newMaxEnd - _shiftDragVisibleCount);
                _viewport.StartIndex = newMinStart;
                _viewport.EndIndex = newMaxEnd;
                InvalidateVisual();
                return;
            }

            // Crosshair measure mode: handle measurement drag
            if (_crosshairMeasureDragging)
            {
                _measureEndIndex = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                _measureEndPrice = _viewport.YToPrice(position.Y, chartRect.Height);
                Cursor = new Cursor(StandardCursorType.Cross);
                InvalidateVisual();
                return;
            }

            // Handle position line dragging
            if (_draggedPositionLine != null)
            {
                double yDelta = Math.Abs(position.Y - _positionLineDragStartPoint.Y);
                if (!_positionLineDragActivated && yDelta >= PositionLineDragThresholdPx)
                {
                    _positionLineDragActivated = true;
                    _isPositionLineDragging = true;
                    _showCrosshair = false;
                }

                if (_positionLineDragActivated)
                {
                    // Once activated, the dragged price follows the pointer. It is held in
                    // _draggedPositionLinePrice and the original price stays in
                    // _draggedPositionLineOriginalPrice.
                    _draggedPositionLinePrice = _viewport.YToPrice(position.Y, chartRect.Height);
                    Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                    InvalidateVisual();
                }
                return;
            }

            if (_isYAxisDragging)
            {
                // Dragging down enlarges the price range and dragging up shrinks it. The scale
                // changes by a factor of e every 200 px, clamped between 0.1 and 10.
                double zoomFactor = Math.Exp((position.Y - _yAxisDragStartY) / 200.0);
                zoomFactor = Math.Clamp(zoomFactor, 0.1, 10.0);

                double origRange = _yAxisDragStartMaxPrice - _yAxisDragStartMinPrice;
                double newRange = origRange * zoomFactor;
                double yCenter = (_yAxisDragStartMinPrice + _yAxisDragStartMaxPrice) / 2.0;

                double newMin = yCenter - newRange / 2.0;
                double newMax = yCenter + newRange / 2.0;
                ClampYAxisRange(ref newMin, ref newMax);
                // After the ClampYAxisRange limits, the range is set and IsManualYScale is turned
                // on.
                _viewport.SetPriceRangeSilent(newMin, newMax);
                IsManualYScale = true;
                InvalidateVisual();
                return;
            }

            if (_isXAxisDragging)
            {
                // Dragging right shows fewer bars. The right edge stays fixed and the visible
                // count stays between MinVisibleCandles and MaxVisibleCandles.
                double zoomFactor = Math.Exp(-(position.X - _xAxisDragStartX) / 200.0);
                zoomFactor = Math.Clamp(zoomFactor, 0.1, 10.0);

                int origRange = _xAxisDragStartEndIndex - _xAxisDragStartStartIndex;
                // The cast to int truncates before clamping, so small drags that don't change the
                // bar count leave the viewport unchanged.
                int newRange = Math.Clamp((int)(origRange * zoomFactor), MinVisibleCandles, MaxVisibleCandles);

                int newStart = Math.Max(0, _xAxisDragStartEndIndex - newRange);
                _viewport.StartIndex = newStart;
                _viewport.EndIndex = _xAxisDragStartEndIndex;
                InvalidateVisual();
                return;
            }

            // Handle drawing tool move (must be in chart rect)
            if (chartRect.Contains(position) && _drawingManager.CurrentMode != ChartDrawingMode.None)
            {
                // An active drawing mode gets the pointer before hover and pan. A move it consumes
                // only triggers a redraw.
                double index = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                double price = _viewport.YToPrice(position.Y, chartRect.Height);
                if (_drawingManager.OnPointerMoved(index, price))
                {
                    InvalidateVisual();
                    return;
                }
            }

            // Handle drawing tool hover
            if (!_isPanning && chartRect.Contains(position))
            {
                double hoverIndex = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                double hoverPrice = _viewport.YToPrice(position.Y, chartRect.Height);
                if (_drawingManager.OnPointerMoved(hoverIndex, hoverPrice))
                {
                    InvalidateVisual();
                    return;
                }
            }

            if (_isPanning)
            {
                // The cast truncates toward zero, and _lastMousePosition is updated only when at
                // least one whole bar is crossed. Smaller movements therefore add up across moves
                // instead of being lost.
                int barDelta = (int)((position.X - _lastMousePosition.X) / _viewport.BarSpacing);

                if (barDelta != 0)
                {
                    int visibleRange = _viewport.EndIndex - _viewport.StartIndex;
                    // Dragging right gives a positive barDelta, which moves the window toward
                    // older bars. The visible count is kept by pinning to index 0 or to
                    // MaxEndIndex at either end.
                    int newStart = _viewport.StartIndex - barDelta;
                    int newEnd = _viewport.EndIndex - barDelta;
                    int maxEnd = MaxEndIndex;

                    if (newStart < 0)
                    {
                        newStart = 0;
                        newEnd = visibleRange;
                    }
                    else if (newEnd > maxEnd)
                    {
                        newEnd = maxEnd;
                        newStart = Math.Max(0, newEnd - visibleRange);
                    }

                    _viewport.SetVisibleRange(newStart, newEnd);

                    // More history is requested only while moving toward older bars with the start
                    // within LoadMoreHistoryThreshold of 0.
                    if (barDelta > 0 && newStart <= LoadMoreHistoryThreshold)
                    {
                        RequestLoadMoreHistory();
                    }

                    _lastMousePosition = position;
                    // Records the time of this pan step in Stopwatch ticks.
                    _lastRenderTicks = Stopwatch.GetTimestamp();
                    InvalidateVisual();
                }
            }
            else
            {
                // Hover cursor for Shift marker
                var shiftRect = GetShiftMarkerRect();
                // The hover checks go shift marker, price axis, time axis, plot. The shift marker
                // comes first because its hit area overlaps the top of the plot.
                if (shiftRect.Contains(position))
                {
                    Cursor = new Cursor(StandardCursorType.Hand);
                    ToolTip.SetTip(this, "Chart Shift");
                    ToolTip.SetIsOpen(this, true);
                    _showCrosshair = false;
                    InvalidateVisual();
                    return;
                }
                if (yScaleRect.Contains(position))
                {
                    Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                    ToolTip.SetIsOpen(this, false);
                    _showCrosshair = false;
                    InvalidateVisual();
                }
                else if (xScaleRect.Contains(position))
                {
                    Cursor = new Cursor(StandardCursorType.SizeWestEast);
                    ToolTip.SetIsOpen(this, false);
                    _showCrosshair = false;
                    InvalidateVisual();
                }
                else if (chartRect.Contains(position))
                {
                    Cursor = IsCrosshairMeasureMode
                        ? new Cursor(StandardCursorType.Cross)
                        : Cursor.Default;
                    ToolTip.SetIsOpen(this, false);
                    // The crosshair is shown on hover only in measure mode, but its index and
                    // price are tracked in every mode.
                    _showCrosshair = IsCrosshairMeasureMode;
                    _crosshairIndex = _viewport.XToIndex(position.X, chartRect.Width, theme.YScaleWidth);
                    CrosshairPrice = _viewport.YToPrice(position.Y, chartRect.Height);

                    // Update crosshair tooltip OHLC
                    if (_crosshairIndex >= 0 && _crosshairIndex < Candles.Count)
                    {
                        var candle = Candles[_crosshairIndex];
                        OhlcInfoText = $"O:   {FormatPrice(candle.Open)}   H:   {FormatPrice(candle.High)}   L:   {FormatPrice(candle.Low)}   C:   {FormatPrice(candle.Close)}";
                    }

                    // Check for position line hover (skip in measure mode)
                    if (ShowPositionLines && !IsCrosshairMeasureMode)
                    {
                        var hitLine = HitTestPositionLine(position.Y, chartRect.Height);
                        // Only stop-loss and take-profit lines get hover state. The saved pointer
                        // position is kept with the hovered line.
                        if (hitLine != null && hitLine.LineType == PositionOverlayLineType.StopLoss || hitLine != null && hitLine.LineType == PositionOverlayLineType.TakeProfit)
                        {
                            _hoveredPositionLine = hitLine;
                            _hoveredPointerPos = position;
                        }
                    }
                    InvalidateVisual();
                }
                else
                {
                    Cursor = Cursor.Default;
                }
            }
        }

        /// <summary>
        /// Marks the context-request event handled when it lands on a position line inside the
        /// plot, so the control's own context menu doesn't open over a line. Requests with no
        /// position, outside the plot, or that throw are left unhandled.
        /// </summary>
        private void OnContextRequestedSuppressOverPositionLine(object sender, ContextRequestedEventArgs e)
        {
            Point pos = default;
            try
            {
                if (!e.TryGetPosition(this, out pos))
                    return;

                var theme = ChartTheme ?? ChartTheme.Dark;
                EnsureAxisMetrics(theme);
                double yScaleW = EffectiveYScaleWidth;
                double xScaleH = EffectiveXScaleHeight;
                var chartRect = new Rect(0, 0, Math.Max(0, Bounds.Width - yScaleW), Math.Max(0, Bounds.Height - xScaleH));
                if (!chartRect.Contains(pos))
                    return;

                if (HitTestPositionLine(pos.Y, chartRect.Height) != null)
                    e.Handled = true;
            }
            catch (Exception)
            {
            }
        }
    }
}
