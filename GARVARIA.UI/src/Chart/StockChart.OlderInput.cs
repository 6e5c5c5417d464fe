using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Chart.Indicators;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Rendering;
using GARVARIA.UI.Chart.Services;

namespace GARVARIA.UI.Chart;

public partial class StockChart : Control
{
    private Rect GetXScaleRect()
    {
        var yScaleW = EffectiveYScaleWidth;
        var xScaleH = EffectiveXScaleHeight;
        return new Rect(0, Bounds.Height - xScaleH, Bounds.Width - yScaleW, xScaleH);
    }

    private Rect GetChartRect()
    {
        var theme = ChartTheme ?? Models.ChartTheme.Dark;
        EnsureAxisMetrics(theme);
        var yScaleW = EffectiveYScaleWidth;
        var xScaleH = EffectiveXScaleHeight;

        var x = 0.0;
        var y = 0.0;
        var width = Math.Max(0, Bounds.Width - yScaleW);
        var height = Math.Max(0, Bounds.Height - xScaleH);

        return new Rect(x, y, width, height);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Right-click on a drawing or position line
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            var ptr = e.GetPosition(this);
            var th = ChartTheme ?? Models.ChartTheme.Dark;
            var xsH = ShowXAxis ? th.XScaleHeight : 0;
            var cr = new Rect(0, 0, Bounds.Width - th.YScaleWidth, Bounds.Height - xsH);

            if (cr.Contains(ptr))
            {
                var posLine = HitTestPositionLine(ptr.Y, cr.Height);

                // SL/TP lines → fire right-click event
                if (posLine != null && (posLine.LineType == PositionOverlayLineType.StopLoss || posLine.LineType == PositionOverlayLineType.TakeProfit))
                {
                    PositionLineRightClicked?.Invoke(this, new PositionLineRightClickedEventArgs
                    {
                        Ticket = posLine.Ticket, LineType = posLine.LineType, Price = posLine.Price,
                        IsBuy = posLine.IsBuy, IsPendingOrder = posLine.IsPendingOrder, ScreenPosition = ptr
                    });
                    e.Handled = true;
                    return;
                }

                // Entry price line → fire right-click event too
                if (posLine != null && posLine.LineType == PositionOverlayLineType.EntryPrice)
                {
                    PositionLineRightClicked?.Invoke(this, new PositionLineRightClickedEventArgs
                    {
                        Ticket = posLine.Ticket, LineType = posLine.LineType, Price = posLine.Price,
                        IsBuy = posLine.IsBuy, IsPendingOrder = posLine.IsPendingOrder, ScreenPosition = ptr
                    });
                    e.Handled = true;
                    return;
                }

                // Drawing → select and fire context menu event
                var dtCoordX = _viewport.XToIndex(ptr.X, cr.Width, th.YScaleWidth);
                var dtCoordY = _viewport.YToPrice(ptr.Y, cr.Height);
                var hitDrawing = HitTestDrawingForContextMenu(dtCoordX, dtCoordY, cr.Width, cr.Height);
                if (hitDrawing != null)
                {
                    if (!hitDrawing.IsSelected) hitDrawing.IsSelected = true;
                    InvalidateVisual();
                    DrawingRightClicked?.Invoke(this, new DrawingRightClickedEventArgs
                    {
                        Drawing = hitDrawing, ScreenPosition = ptr
                    });
                    e.Handled = true;
                    return;
                }
            }
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var point = e.GetPosition(this);
        var theme = ChartTheme ?? Models.ChartTheme.Dark;

        var chartRect = GetChartRect();
        var yScaleRect = GetYScaleRect();
        var xScaleRect = GetXScaleRect();
        var shiftMarkerRect = GetShiftMarkerRect();

        // Check if clicking on shift marker
        if (shiftMarkerRect.Contains(point))
        {
            _isShiftMarkerDragging = true;
            _shiftDragStartX = point.X;
            _shiftDragStartBars = ChartShiftBars;
            _shiftMarkerDragX = point.X;
            _shiftDragVisibleCount = _viewport.EndIndex - _viewport.StartIndex;
            Cursor = new Cursor(StandardCursorType.SizeWestEast);
            e.Pointer.Capture(this);
            return;
        }

        // Check if clicking on Y scale (vertical zoom)
        if (yScaleRect.Contains(point))
        {
            _isYAxisDragging = true;
            _yAxisDragStartY = point.Y;
            _yAxisDragStartMinPrice = _viewport.MinPrice;
            _yAxisDragStartMaxPrice = _viewport.MaxPrice;
            e.Pointer.Capture(this);
            return;
        }

        // Check if clicking on X scale (horizontal zoom)
        if (xScaleRect.Contains(point))
        {
            _isXAxisDragging = true;
            _xAxisDragStartX = point.X;
            _xAxisDragStartStartIndex = _viewport.StartIndex;
            _xAxisDragStartEndIndex = _viewport.EndIndex;
            e.Pointer.Capture(this);
            return;
        }

        // Check position line drag (only in chart area, before drawing tools)
        if (chartRect.Contains(point))
        {
            var positionLine = HitTestPositionLine(point.Y, chartRect.Height);
            if (positionLine != null)
            {
                // Allow dragging regular SL/TP lines, pending order lines, and entry price lines (to create new lines)
                if (positionLine.IsDraggable || positionLine.LineType == PositionOverlayLineType.EntryPrice)
                {
                    _draggedPositionLine = positionLine;
                    _draggedPositionLineOriginalPrice = positionLine.Price;
                    _draggedPositionLinePrice = positionLine.Price;
                    _positionLineDragStartPoint = point;
                    _positionLineDragActivated = false; // Flag to track if drag threshold was met
                    _isPositionLineDragging = false; // Don't suppress yet, wait for actual drag
                    Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                    e.Pointer.Capture(this);
                    e.Handled = true; // Prevent drawing tools from handling this
                    return;
                }
            }
        }

        // Crosshair measurement mode: start dragging (left button) to measure price/time
        if (IsCrosshairMeasureMode && chartRect.Contains(point))
        {
            _measureStartIndex = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
            _measureStartPrice = _viewport.YToPrice(point.Y, chartRect.Height);
            _measureEndIndex = _measureStartIndex;
            _measureEndPrice = _measureStartPrice;
            _crosshairMeasureDragging = true;
            Cursor = new Cursor(StandardCursorType.Cross);
            e.Pointer.Capture(this);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Check if clicking in chart area - drawing tools are active
        if (chartRect.Contains(point))
        {
            var dataX = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
            var dataY = _viewport.YToPrice(point.Y, chartRect.Height);

            var wasCreating = _drawingManager.IsCreating;
            var shouldToggle = (e.KeyModifiers & (global::Avalonia.Input.KeyModifiers.Control | global::Avalonia.Input.KeyModifiers.Meta)) != 0;

            if (_drawingManager.OnPointerPressed(dataX, dataY, _viewport, chartRect.Width, chartRect.Height, shouldToggle))
            {
                InvalidateVisual();
                e.Handled = true;

                // Drawing creation might have just finished - InvalidateVisual ensures dashed->solid transition
                if (wasCreating && !_drawingManager.IsCreating)
                {
                    InvalidateVisual();
                }
                return;
            }

            // Start pan
            _isPanning = true;
            _lastMousePosition = point;
            _showCrosshair = false;
            Cursor = new Cursor(StandardCursorType.SizeWestEast);
            e.Pointer.Capture(this);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var point = e.GetPosition(this);
        var theme = ChartTheme ?? Models.ChartTheme.Dark;

        var chartRect = GetChartRect();
        var yScaleRect = GetYScaleRect();
        var xScaleRect = GetXScaleRect();

        // Reset hover state
        _hoveredPositionLine = null;

        // Handle shift marker dragging — move marker to cursor position
        if (_isShiftMarkerDragging)
        {
            _shiftMarkerDragX = point.X; // Update marker visual position

            // Uses the visible count captured when the drag started, so the bar width stays fixed
            // for the whole drag and the marker tracks the cursor. A zero count would make the
            // width infinite or NaN, and the clamp below only raises widths under one pixel.
            var barWidth = chartRect.Width / _shiftDragVisibleCount;
            if (barWidth < 1) barWidth = 1;

            // Bar centers: first (leftmost) bar center = barWidth/2, last (rightmost) = chartRect.Width - barWidth/2
            // So: barIndex * barWidth + barWidth/2 = point.X
            // barIndex = (point.X - barWidth/2) / barWidth
            var instantShift = (int)Math.Round(_shiftDragVisibleCount - 1 - (point.X - barWidth / 2) / barWidth);

            // The shift may cover at most two thirds of the window. For example, with 100 visible
            // bars the limit is 66, so at least a third of the view still shows candles.
            var maxAllowedShift = Math.Max(0, _shiftDragVisibleCount * 2 / 3);
            ChartShiftBars = Math.Clamp(instantShift, 0, maxAllowedShift);

            // Smooth preview: keep window size fixed, update start/end directly
            var previewEndIndex = Candles.Count + ChartShiftBars;
            var previewStartIndex = Math.Max(0, previewEndIndex - _shiftDragVisibleCount);

            _viewport.StartIndex = previewStartIndex;
            _viewport.EndIndex = previewEndIndex;

            InvalidateVisual();
            return;
        }

        // Crosshair measurement mode: update end point while dragging
        if (_crosshairMeasureDragging)
        {
            _measureEndIndex = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
            _measureEndPrice = _viewport.YToPrice(point.Y, chartRect.Height);
            Cursor = new Cursor(StandardCursorType.Cross);
            InvalidateVisual();
            return;
        }

        // Handle position line dragging
        if (_draggedPositionLine != null)
        {
            // Check if we've moved enough to count as a real drag
            var dragDistance = Math.Abs(point.Y - _positionLineDragStartPoint.Y);
            // A 3 px vertical dead zone keeps a plain click on a line from counting as a drag.
            // Until it is crossed, the crosshair stays visible and release fires no drag event.
            if (!_positionLineDragActivated && dragDistance >= 3)
            {
                _positionLineDragActivated = true;
                _isPositionLineDragging = true;
                _showCrosshair = false; // Now suppress crosshair
            }

            if (_positionLineDragActivated)
            {
                // Update the dragged line's price - it will be rendered at this new position
                _draggedPositionLinePrice = _viewport.YToPrice(point.Y, chartRect.Height);
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                InvalidateVisual();
            }
            return;
        }

        // Handle Y-axis dragging (vertical zoom)
        if (_isYAxisDragging)
        {
            var deltaY = point.Y - _yAxisDragStartY;
            // Drag down = wider range (zoom out), Drag up = narrower range (zoom in)
            var scaleFactor = Math.Exp(deltaY / 200.0);
            // At this rate the clamp is reached at about ±460 px of drag.
            scaleFactor = Math.Clamp(scaleFactor, 0.1, 10.0); // Prevent extreme zoom
            
            var priceRange = _yAxisDragStartMaxPrice - _yAxisDragStartMinPrice;
            var newRange = priceRange * scaleFactor;
            var priceCenter = (_yAxisDragStartMinPrice + _yAxisDragStartMaxPrice) / 2;
            
            var newMin = priceCenter - newRange / 2;
            var newMax = priceCenter + newRange / 2;

            // Applied before the range reaches the viewport, so the bounds helper sees every
            // vertical zoom path, both drag and wheel.
            ClampYAxisRange(ref newMin, ref newMax);

            // The silent setter is used and IsManualYScale is set, so auto-fit does not undo the
            // user's range. Listeners are only notified on release, not on every move.
            _viewport.SetPriceRangeSilent(newMin, newMax);
            IsManualYScale = true;
            InvalidateVisual();
            return;
        }

        // Handle X-axis dragging (horizontal zoom)
        if (_isXAxisDragging)
        {
            var deltaX = point.X - _xAxisDragStartX;
            // Drag right = zoom in (fewer candles), Drag left = zoom out (more candles)
            var scaleFactor = Math.Exp(-deltaX / 200.0);
            scaleFactor = Math.Clamp(scaleFactor, 0.1, 10.0); // Prevent extreme zoom
            
            // Always scales the window captured at press time, not the current one. Repeated moves
            // therefore do not compound the zoom.
            var visibleCount = (int)((_xAxisDragStartEndIndex - _xAxisDragStartStartIndex) * scaleFactor);
            visibleCount = Math.Clamp(visibleCount, 5, MaxVisibleCandles);
            
            // The right edge stays anchored at the original end index, so zooming pivots on the
            // newest visible bar.
            var newStart = Math.Max(0, _xAxisDragStartEndIndex - visibleCount);
            var newEnd = _xAxisDragStartEndIndex;

            _viewport.StartIndex = newStart;
            _viewport.EndIndex = newEnd;
            InvalidateVisual();
            return;
        }

        // Update drawing for preview
        if (chartRect.Contains(point) && _drawingManager.CurrentMode != DrawingToolMode.None)
        {
            var dataX = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
            var dataY = _viewport.YToPrice(point.Y, chartRect.Height);

            // While a tool is active, the move goes to the drawing manager first so that a drawing
            // being created can preview. Position-line hover and panning only run if the manager
            // declines the move.
            if (_drawingManager.OnPointerMoved(dataX, dataY))
            {
                InvalidateVisual();
                return;
            }
        }

        // Drawing hover preview: when not panning and a drawing tool is active (or hovering over drawings)
        if (!_isPanning && chartRect.Contains(point))
        {
            var dataX = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
            var dataY = _viewport.YToPrice(point.Y, chartRect.Height);
            if (_drawingManager.OnPointerMoved(dataX, dataY))
            {
                InvalidateVisual();
                return;
            }
        }

        // Handle panning
        if (_isPanning)
        {
            var deltaX = point.X - _lastMousePosition.X;
            // Truncates toward zero, so moves smaller than one bar spacing are ignored.
            // _lastMousePosition is only reset when at least one whole bar has moved, so sub-bar
            // motion adds up across events instead of being lost.
            var barsDelta = (int)(deltaX / _viewport.BarSpacing);

            if (barsDelta != 0)
            {
                var visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                var newStart = _viewport.StartIndex - barsDelta;
                var newEnd = _viewport.EndIndex - barsDelta;

                // Always keep same number of visible candles — clamp at boundaries
                if (newStart < 0)
                {
                    newStart = 0;
                    newEnd = visibleCount;
                }
                else if (newEnd > MaxEndIndex)
                {
                    newEnd = MaxEndIndex;
                    newStart = Math.Max(0, newEnd - visibleCount);
                }

                _viewport.StartIndex = newStart;
                _viewport.EndIndex = newEnd;

                // Lazy loading (TradingView-style): when panning left and nearing history start, emit event once
                if (barsDelta > 0 && newStart <= 5)
                {
                    RequestLoadMoreHistory();
                }

                _lastMousePosition = point;
            }
        }
        else
        {
            // Handle hover (shift marker, scales, chart area cursor/hover logic)
            if (GetShiftMarkerRect().Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.Hand);
                ToolTip.SetTip(this, "Chart Shift");
                ToolTip.SetIsOpen(this, true);
                _showCrosshair = false;
                InvalidateVisual();
                return;
            }
            else if (yScaleRect.Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                ToolTip.SetIsOpen(this, false);
                _showCrosshair = false;
                InvalidateVisual();
                return;
            }
            else if (xScaleRect.Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
                ToolTip.SetIsOpen(this, false);
                _showCrosshair = false;
                InvalidateVisual();
                return;
            }
            else if (chartRect.Contains(point))
            {
                Cursor = IsCrosshairMeasureMode
                    ? new Cursor(StandardCursorType.Cross)
                    : Cursor.Default;
                ToolTip.SetIsOpen(this, false);
                _showCrosshair = IsCrosshairMeasureMode;
                _crosshairIndex = _viewport.XToIndex(point.X, chartRect.Width, theme.YScaleWidth);
                CrosshairPrice = _viewport.YToPrice(point.Y, chartRect.Height);

                // The crosshair index can fall outside the loaded candles, both before 0 and in
                // the shifted empty area on the right. There the OHLC text keeps its last value.
                if (_crosshairIndex >= 0 && _crosshairIndex < Candles.Count)
                {
                    var candle = Candles[_crosshairIndex];
                    OhlcInfoText = $"O:   {FormatPrice(candle.Open)}   " +
                                   $"H:   {FormatPrice(candle.High)}   " +
                                   $"L:   {FormatPrice(candle.Low)}   " +
                                   $"C:   {FormatPrice(candle.Close)}";
                }

                // Highlight SL/TP lines under the cursor
                if (ShowPositionLines && !IsCrosshairMeasureMode)
                {
                    var hoveredLine = HitTestPositionLine(point.Y, chartRect.Height);
                    if (hoveredLine != null && (hoveredLine.LineType == PositionOverlayLineType.StopLoss || hoveredLine.LineType == PositionOverlayLineType.TakeProfit))
                    {
                        // Set hover state - the position line will be rendered with hover styling
                        _hoveredPositionLine = hoveredLine;
                        _hoveredPointerPos = point;
                    }
                }

                InvalidateVisual();
                return;
            }
            Cursor = Cursor.Default;
        }
    }

    private void OnContextRequestedSuppressOverPositionLine(
        object? sender,
        ContextRequestedEventArgs e)
    {
        try
        {
            // position may be null for keyboard-triggered context menus
            if (!e.TryGetPosition(this, out var point)) return;

            // Perform the same layout math the chart uses so overlay alignment matches
            var theme = ChartTheme ?? Models.ChartTheme.Dark;
            EnsureAxisMetrics(theme);
            var yScaleW = EffectiveYScaleWidth;
            var xScaleH = EffectiveXScaleHeight;
            // Uses the same effective axis sizes as GetChartRect, so the hit test agrees with
            // where lines are drawn.
            var chartRect = new Rect(0, 0, Math.Max(0, Bounds.Width - yScaleW), Math.Max(0, Bounds.Height - xScaleH));

            if (!chartRect.Contains(point)) return;

            // Suppress the context menu when the pointer is over a position line
            var hit = HitTestPositionLine(point.Y, chartRect.Height);
            var isOverPosLine = hit != null;

            if (isOverPosLine)
            {
                e.Handled = true;
            }
        }
        catch (Exception)
        {
            // defensive: never let exceptions bubble to UI thread from event handler
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // Handle crosshair measurement drag completion
        if (_crosshairMeasureDragging)
        {
            _crosshairMeasureDragging = false;

            // RELEASE = END MEASUREMENT:
            // 1. Exit measure mode (disable crosshair tool)
            // 2. Clear measurement data (both points)
            IsCrosshairMeasureMode = false;
            _measureStartIndex = -1;
            _measureEndIndex = -1;

            e.Pointer.Capture(null);
            Cursor = Cursor.Default;
            
            InvalidateVisual();

            // Notify main window that measurement has ended (user released button)
            CrosshairMeasureDeactivated?.Invoke();
            return;
        }

        // Handle position line drag completion
        if (_draggedPositionLine != null)
        {
            // Copies the drag state into locals before clearing the fields, so the event below
            // reads consistent values even if a handler starts a new interaction.
            var line = _draggedPositionLine;
            var wasActivated = _positionLineDragActivated;
            var newPrice = _draggedPositionLinePrice;
            var originalPrice = _draggedPositionLineOriginalPrice;

            _draggedPositionLine = null;
            _isPositionLineDragging = false;
            _positionLineDragActivated = false; // Reset drag activation flag

            e.Pointer.Capture(null);
            Cursor = Cursor.Default;

            // Only fire event if drag was actually activated (not just a click)
            if (wasActivated && Math.Abs(newPrice - originalPrice) > 0.00001)
            {
                var isEntryPriceNewLine = line.LineType == PositionOverlayLineType.EntryPrice;
                var isPendingOrder = line.IsPendingOrder;
                PositionOverlayLineType? newLineType = null;

                // Determine SL/TP for entry price line being dragged
                if (isEntryPriceNewLine && !isPendingOrder)
                {
                    var priceDiff = newPrice - originalPrice;
                    if (line.IsBuy)
                    {
                        newLineType = priceDiff > 0 
                            ? PositionOverlayLineType.TakeProfit 
                            : PositionOverlayLineType.StopLoss;
                    }
                    else // Sell position
                    {
                        newLineType = priceDiff > 0 
                            ? PositionOverlayLineType.StopLoss 
                            : PositionOverlayLineType.TakeProfit;
                    }
                }

                PositionLineDragCompleted?.Invoke(this, new PositionLineDragCompletedEventArgs
                {
                    Ticket = line.Ticket,
                    LineType = line.LineType,
                    OriginalPrice = originalPrice,
                    NewPrice = newPrice,
                    IsBuy = line.IsBuy,
                    IsCreatingNewLine = isEntryPriceNewLine && !isPendingOrder,
                    CreatedLineType = newLineType,
                    IsPendingOrder = isPendingOrder
                });
            }

            InvalidateVisual();
            return;
        }

        // End drawing interaction
        if (_drawingManager.OnPointerReleased())
        {
            InvalidateVisual();
            e.Pointer.Capture(null);
            return;
        }
        
        // The flags are read before being cleared. They decide persistence and notification.
        var wasShiftDragging = _isShiftMarkerDragging;
        var wasYAxisDragging = _isYAxisDragging;
        // Panning and X-axis drags reset the cursor but do not raise ViewportChanged. Only Y-axis
        // and shift drags notify.
        var wasUserViewChanged = _isPanning || _isYAxisDragging || _isXAxisDragging || _isShiftMarkerDragging;

        _isPanning = false;
        _isYAxisDragging = false;
        _isXAxisDragging = false;
        _isShiftMarkerDragging = false;
        e.Pointer.Capture(null);
        
        // If shift marker was dragging, it remains manually set and persistent
        if (wasShiftDragging)
        {
            // Marks the shift as manually set once the drag ends.
            ChartShiftManuallySet = true;
            InvalidateVisual();
        }

        // Notify listeners after a Y-axis or shift change
        if (wasYAxisDragging || wasShiftDragging)
            NotifyUserViewChanged();

        // Update cursor based on position
        if (wasUserViewChanged)
        {
            var point = e.GetPosition(this);
            var yScaleRect = GetYScaleRect();
            var xScaleRect = GetXScaleRect();

            if (yScaleRect.Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            }
            else if (xScaleRect.Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
            }
            else
            {
                Cursor = Cursor.Default;
            }
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        var theme = ChartTheme ?? Models.ChartTheme.Dark;
        var chartRect = GetChartRect();
        var chartWidth = chartRect.Width;
        var mousePos = e.GetPosition(this);

        var yScaleRect = GetYScaleRect();

        // Check if wheel is over Y scale (for vertical zoom)
        if (yScaleRect.Contains(mousePos))
        {
            // Vertical zoom on Y scale
            var zoomFactor = e.Delta.Y > 0 ? 0.9 : 1.1;
            var range = _viewport.MaxPrice - _viewport.MinPrice;
            var center = (_viewport.MinPrice + _viewport.MaxPrice) / 2;
            var newRange = range * zoomFactor;

            var newMin = center - newRange / 2;
            var newMax = center + newRange / 2;

            ClampYAxisRange(ref newMin, ref newMax);

            _viewport.SetPriceRangeSilent(newMin, newMax);
            IsManualYScale = true;
            InvalidateVisual();
            NotifyUserViewChanged();
            e.Handled = true;
            return;
        }

        // Normal zoom/scroll behavior
        if ((e.KeyModifiers & KeyModifiers.Control) != 0 || (e.KeyModifiers & KeyModifiers.Shift) != 0)
        {
            // Horizontal zoom - change number of visible bars
            // Scroll up = larger barSpacing (fewer bars visible)
            // Scroll down = smaller barSpacing (more bars visible)
            var zoomFactor = e.Delta.Y > 0 ? 1.1 : 0.9;
            var oldBarSpacing = _viewport.BarSpacing;
            var newBarSpacing = oldBarSpacing * zoomFactor;
            _viewport.BarSpacing = newBarSpacing;

            // Calculate how many bars fit now
            var newVisibleCount = (int)(chartWidth / _viewport.BarSpacing);
            
            // Center the new visible range on the bar under the mouse
            var anchorIndex = _viewport.XToIndex(mousePos.X, chartWidth, theme.YScaleWidth);
            var halfVisible = newVisibleCount / 2;
            
            // The window is centered on the bar under the mouse, not on the old window. Only the
            // start is clamped at 0; the end is not limited to MaxEndIndex here.
            _viewport.StartIndex = Math.Max(0, anchorIndex - halfVisible);
            _viewport.EndIndex = _viewport.StartIndex + newVisibleCount;
        }
        else
        {
            // Linear shift on mouse wheel
            // Scale wheel delta by 3 for faster movement on regular mouse wheel
            var barsDelta = (int)(e.Delta.Y * -3);
            
            // If delta is very small but non-zero (touchpads), ensure 1 bar move
            if (barsDelta == 0) 
            {
                if (e.Delta.Y != 0)
                {
                    // Fractional touchpad deltas that truncate to zero still move one bar in the
                    // wheel's direction.
                    barsDelta = e.Delta.Y > 0 ? -1 : 1;
                }
            }

            var newStart = _viewport.StartIndex + barsDelta;
            var newEnd = _viewport.EndIndex + barsDelta;

            // Boundary check: if both fit, shift. Otherwise clamp at boundaries.
            if (newStart >= 0 && newEnd <= MaxEndIndex)
            {
                _viewport.StartIndex = newStart;
                _viewport.EndIndex = newEnd;
            }
            else if (newStart < 0)
            {
                int visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                _viewport.StartIndex = 0;
                _viewport.EndIndex = visibleCount;
            }
            else if (newEnd > MaxEndIndex)
            {
                int visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                _viewport.EndIndex = MaxEndIndex;
                _viewport.StartIndex = Math.Max(0, _viewport.EndIndex - visibleCount);
            }

            // TradingView-style lazy loading: when scrolling toward beginning and nearing data start, request more
            if (barsDelta < 0 && _viewport.StartIndex <= 5)
            {
                RequestLoadMoreHistory();
            }
        }

        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _showCrosshair = false;
        _hoveredPositionLine = null;
        Cursor = Cursor.Default;
        InvalidateVisual();
    }

    public ChartCoordinates PixelToCoordinates(Point pixel)
    {
        var chartRect = GetChartRect();
        var index = _viewport.XToIndex(pixel.X, chartRect.Width, EffectiveYScaleWidth);
        var price = _viewport.YToPrice(pixel.Y, chartRect.Height);
        return new ChartCoordinates(index, price);
    }

    public Point CoordinatesToPixel(ChartCoordinates coordinates)
    {
        var chartRect = GetChartRect();
        // The X coordinate is truncated to a whole candle index, so a round trip through
        // PixelToCoordinates drops the fractional part.
        var x = _viewport.IndexToX((int)coordinates.X, chartRect.Width, EffectiveYScaleWidth);
        var y = _viewport.PriceToY(coordinates.Y, chartRect.Height);
        return new Point(x, y);
    }

    public void Refresh()
    {
        InvalidateVisual();
    }

    public (int start, int end) GetVisibleXRange()
    {
        return (_viewport.StartIndex, _viewport.EndIndex);
    }

    public (double min, double max) GetVisibleYRange()
    {
        return (_viewport.MinPrice, _viewport.MaxPrice);
    }

    /// <summary>
    /// Current pixels-per-candle (bar spacing).
    /// </summary>
    public double BarSpacing => _viewport.BarSpacing;

    /// <summary>
    /// Captures the timestamp of the last candle in the currently visible range.
    /// Used by startup/refresh callbacks to restore the user's view after data reloads.
    /// </summary>
    public long GetAnchorTimestampMs()
    {
        var count = Candles.Count;
        if (count == 0) return 0L;

        // EndIndex is exclusive and can run past the data when shifted, so the index is clamped
        // into [0, count - 1].
        var idx = Math.Clamp(_viewport.EndIndex - 1, 0, count - 1);
        return Candles[idx].Time;
    }

    /// <summary>
    /// Marks the next assignment of <see cref="StockChart.Candles"/> to <em>preserve</em> the current
    /// viewport (BarSpacing, visible range, shift, auto-scroll, manual Y) instead of reinitializing it.
    /// Used when the data refresh is additive rather than a fresh dataset for a new symbol.
    /// </summary>
    public void BeginPreserveView()
    {
        _preserveViewOnNextCandlesAssignment = true;
    }

    /// <summary>
    /// Variant for prepending history to the front of the candle list.
    /// Pass the number of candles that were prepended so the viewport can be shifted by the
    /// same amount to keep every currently-visible candle at the same on-screen position.
    /// </summary>
    public void BeginPreserveViewForPrepend(int addedCount)
    {
        // Zero or negative counts leave any pending prepend request unchanged.
        if (addedCount <= 0) return;
        _preserveViewForPrepend = true;
        _preserveViewPrependShift = addedCount;
    }

    // ── Lazy loading history (TradingView-style) ──
    // When panning/scrolling toward the beginning of loaded data, request more history once per cooldown.

    /// <summary>Raised when the chart is near the start of loaded data and user/autoscroll attempts to pan left.</summary>
    public event Action? LoadMoreHistoryRequested;

    private void RequestLoadMoreHistory()
    {
        var now = DateTime.UtcNow;
        // Requests within 800 ms of the last one are dropped, so one pan or scroll gesture near
        // the start fires once and not on every event.
        if ((now - _lastLoadMoreHistoryRequest).TotalMilliseconds < 800)
            return;
        _lastLoadMoreHistoryRequest = now;
        LoadMoreHistoryRequested?.Invoke();
    }

    private void NotifyUserViewChanged()
    {
        // Render adjusts the viewport indices itself. Notifying then would report intermediate
        // values.
        if (_isRendering) return; // Don't fire during Render() — it modifies viewport indices internally
        ViewportChanged?.Invoke(
            _viewport.StartIndex,
            _viewport.EndIndex,
            _viewport.MinPrice,
            _viewport.MaxPrice);
    }

    /// <summary>
    /// Applies the user's captured state. The chart preserves:
    /// - Auto-scroll mode (re-locked to the latest candle when enabled)
    /// - Manual shift distance (even after data reloads)
    /// - Visible candle count (zoom level)
    /// - Manual vertical Y-axis lock (only when the user has set one)
    ///
    /// If auto-scroll is disabled, the chart anchors to the first candle at or after the
    /// timestamp captured before the reload, falling back to the latest candle.
    /// </summary>
    public void ApplyUserState(ChartUserState state)
    {
        if (state == null || Candles.Count == 0) return;

        var count = Candles.Count;

        _isAutoScrollEnabled = state.IsAutoScrollEnabled;

        // A negative saved shift is treated as zero.
        ChartShiftBars = Math.Max(0, state.ChartShiftBars);
        ChartShiftManuallySet = state.ChartShiftManuallySet;

        if (state.BarSpacing > 0)
            _viewport.SetBarSpacingSilent(state.BarSpacing);

        // At least 10 candles are shown whatever was saved, matching the floor used in
        // CaptureUserState.
        var visibleCount = Math.Max(10, state.VisibleCandleCount);

        int endIndex;
        int startIndex;
        if (state.IsAutoScrollEnabled)
        {
            // Auto-scroll ignores the saved anchor and locks the right edge to the newest candle
            // plus the shift.
            endIndex = count + ChartShiftBars;
            startIndex = Math.Max(0, endIndex - visibleCount);
        }
        else
        {
            var anchorIdx = FindNearestCandleIndex(state.AnchorTimestampMs);
            // EndIndex is exclusive, so anchorIdx + 1 keeps the anchor candle as the last one
            // before the shift gap. The minimum stops the end from going beyond count + shift.
            endIndex = Math.Min(count + ChartShiftBars, anchorIdx + 1 + ChartShiftBars);
            startIndex = Math.Max(0, endIndex - visibleCount);
        }

        _viewport.EndIndex = endIndex;
        _viewport.StartIndex = startIndex;

        // The saved range is only applied when max is above min. Otherwise the chart returns to
        // automatic Y scaling.
        if (state.IsManualYScale && state.MaxPrice > state.MinPrice)
        {
            _viewport.SetPriceRangeSilent(state.MinPrice, state.MaxPrice);
            IsManualYScale = true;
        }
        else
        {
            IsManualYScale = false;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Snapshot of user-controlled view state (anchored on a specific candle timestamp).
    /// Returns null when there are no candles loaded.
    /// </summary>
    public ChartUserState? CaptureUserState()
    {
        if (Candles.Count == 0) return null;
        return new ChartUserState
        {
            AnchorTimestampMs = GetAnchorTimestampMs(),
            VisibleCandleCount = Math.Max(10, _viewport.EndIndex - _viewport.StartIndex),
            ChartShiftBars = ChartShiftBars,
            ChartShiftManuallySet = ChartShiftManuallySet,
            IsAutoScrollEnabled = _isAutoScrollEnabled,
            IsManualYScale = this.IsManualYScale,
            MinPrice = IsManualYScale ? _viewport.MinPrice : 0,
            MaxPrice = IsManualYScale ? _viewport.MaxPrice : 0,
            BarSpacing = _viewport.BarSpacing
        };
    }

    private int FindNearestCandleIndex(long targetMs)
    {
        var count = Candles.Count;
        if (count == 0) return 0;
        // Zero or negative timestamps mean no anchor was captured, which is what
        // GetAnchorTimestampMs returns for an empty chart.
        if (targetMs <= 0) return count - 1; // No anchor → default to latest candle

        // Binary search for the first candle at or after the target timestamp
        int lo = 0, hi = count - 1;
        // Lower-bound search, assuming Candles is ordered by Time ascending. It finds the first
        // index whose time is at or after the target.
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (Candles[mid].Time < targetMs) lo = mid + 1;
            else hi = mid;
        }

        // If every candle is before the target, anchor to the latest one
        if (Candles[lo].Time < targetMs) return count - 1;
        return lo;
    }

    public bool IsAutoScrollEnabled
    {
        get => _isAutoScrollEnabled;
        set
        {
            // Setting the same value does nothing, so there is no redundant scroll or
            // notification.
            if (_isAutoScrollEnabled == value) return;
            _isAutoScrollEnabled = value;
            if (value)
            {
                ScrollToEnd();
            }
            NotifyUserViewChanged();
        }
    }

    public bool IsChartShiftEnabled
    {
        get => _isChartShiftEnabled;
        set
        {
            _isChartShiftEnabled = value;
            if (value)
            {
                // Use a default shift so the last candle is NOT at the right edge.
                // Only apply the default if the current shift is small.
                if (ChartShiftBars < 10)
                {
                    ChartShiftBars = 20;
                }
                ChartShiftManuallySet = false; // Allow auto-switch to 0 when moving to end
            }
            else
            {
                ChartShiftBars = 0;
            }

            if (Candles.Count > 0)
            {
                var visibleCount = _viewport.EndIndex - _viewport.StartIndex;
                var newEndIndex = Candles.Count + ChartShiftBars;

                // The view only moves if it was at or near the latest data. A user looking at
                // older history is not moved.
                if (_viewport.EndIndex >= Candles.Count - 2) // near end or already shifted
                {
                    _viewport.EndIndex = newEndIndex;
                    _viewport.StartIndex = Math.Max(0, newEndIndex - visibleCount);
                }
            }

            InvalidateVisual();
        }
    }

    public void ScrollToEnd()
    {
        if (Candles.Count == 0) return;

        var visibleCount = _viewport.EndIndex - _viewport.StartIndex;
        // An empty or inverted window falls back to 100 bars.
        if (visibleCount < 1) visibleCount = 100;

        var endIndex = Candles.Count + ChartShiftBars;
        var startIndex = Math.Max(0, endIndex - visibleCount);

        _viewport.StartIndex = startIndex;
        _viewport.EndIndex = endIndex;

        InvalidateVisual();
    }

    public void SetVisibleXRange(int start, int end)
    {
        // Writes straight to the viewport with no clamping or shift handling, so callers must pass
        // a valid, ordered range.
        _viewport.StartIndex = start;
        _viewport.EndIndex = end;
        InvalidateVisual();
    }

    public void SetVisibleYRange(double min, double max)
    {
        _viewport.MinPrice = min;
        _viewport.MaxPrice = max;
        InvalidateVisual();
    }

    public void SetFixedYRange(double? min, double? max)
    {
        if (min.HasValue && max.HasValue && max.Value > min.Value)
        {
            _viewport.SetPriceRangeSilent(min.Value, max.Value);
            IsManualYScale = true;
        }
        else
        {
            IsManualYScale = false;
        }

        InvalidateVisual();
    }

    public void SetFixedBarSpacing(double? pointsPerBar)
    {
        if (pointsPerBar.HasValue && pointsPerBar.Value > 0)
        {
            // Spacing is limited to 0.5–50 px per bar. For example, 800 px at 8 px gives 100
            // visible bars, with a floor of 5.
            _viewport.BarSpacing = Math.Clamp(pointsPerBar.Value, 0.5, 50.0);
            _isManualBarSpacing = true;

            var theme = ChartTheme ?? Models.ChartTheme.Dark;
            var chartWidth = Math.Max(10, GetChartRect().Width);
            var visibleCount = Math.Max(5, (int)(chartWidth / _viewport.BarSpacing));
            // An unset end index of 0 falls back to the latest candle plus the shift.
            var currentEnd = _viewport.EndIndex > 0 ? _viewport.EndIndex : Candles.Count + ChartShiftBars;
            _viewport.StartIndex = Math.Max(0, currentEnd - visibleCount);
            _viewport.EndIndex = currentEnd;
        }
        else
        {
            _isManualBarSpacing = false;
        }

        InvalidateVisual();
    }

    public void SetCrosshairMeasureMode(bool enabled)
    {
        IsCrosshairMeasureMode = enabled;
        // Don't clear _showCrosshair — crosshair tool is independent of measurement
        _crosshairMeasureDragging = false;
        // An index of -1 marks that no measurement exists.
        _measureStartIndex = -1;
        _measureEndIndex = -1;
        if (enabled)
            Cursor = new Cursor(StandardCursorType.Cross);
        else
            Cursor = Cursor.Default;
        InvalidateVisual();
    }
}
