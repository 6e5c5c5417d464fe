/*
 * Draws a trend line in two clicks: the first stores the start point, and the second builds a
 * named trend-line drawing from the start to the click point. Instead of adding plottables itself,
 * it sets the base class's PreviewPoints: one point after the first click, then the start and
 * cursor points while the pointer moves. It also clears that list on completion, Activate,
 * Deactivate and Reset. The finished line goes into the shared selectable-drawings list, the
 * bridge is told the drawing is complete, and mouse mode is restored unless the controller asks to
 * keep drawing.
 */
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class TrendLineHandler : ChartActionHandlerBase
{
    private readonly ChartController? _chartController;

    private readonly List<SelectableDrawingObject> _selectableDrawings;
    private readonly string? _text;
    /// <summary>
    /// Goes from 0 to 1 on the first press and back to 0 after the line is created on the second.
    /// </summary>
    private int _clickCount;
    private double _startX;

    private double _startY;

    public TrendLineHandler(
        IChartToolbarBridge bridge,
        List<DrawingObject> drawingObjects,
        List<SelectableDrawingObject> selectableDrawings,
        ChartController? chartController = null,
        string? text = null)
        : base(bridge)
    {
        _selectableDrawings = selectableDrawings;
        _chartController = chartController;
        _text = text;
    }

    public override void Activate()
    {
        base.Activate();
        _clickCount = 0;
        _startX = _startY = 0;
        PreviewPoints = null;
    }

    public override void Deactivate()
    {
        PreviewPoints = null;
        base.Deactivate();
    }

    public override void Reset()
    {
        _clickCount = 0;
        PreviewPoints = null;
        base.Reset();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        _clickCount++;

        if (_clickCount == 1)
        {
            _startX = coords.X;
            _startY = coords.Y;
            // A single preview point marks the anchor before the pointer has moved.
            PreviewPoints = new List<Coordinates> { new(_startX, _startY) };
            return true;
        }

        if (_clickCount == 2)
        {
            // The fallback name "Trend Line" is used only when no controller is attached.
            var name = _chartController?.GenerateDrawingName("TrendLine") ?? "Trend Line";
            var line = new TrendLineDrawing(new Coordinates(_startX, _startY), new Coordinates(coords.X, coords.Y));
            if (line.DrawingSettings is LineDrawingSettings settings)
            {
                settings.Name = name;
                settings.Text = _text;
            }

            line.Render(avaPlot);
            _selectableDrawings.Add(line);
            // Clearing the preview points removes the rubber-band line once the real drawing
            // exists.
            PreviewPoints = null;

            Bridge.NotifyChartState(ChartState.DrawingCompleted);
            _clickCount = 0;

            avaPlot.Refresh();

            // The pattern match is false for a null controller, so without one the tool stays
            // active.
            if (_chartController is { KeepDrawing: false }) _chartController.ResetToMouseMode();
            return true;
        }

        return false;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        // Each move replaces the list with a new one rather than changing it in place.
        if (!IsActive || _clickCount != 1) return false;
        PreviewPoints = new List<Coordinates> { new(_startX, _startY), new(coords.X, coords.Y) };
        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }
}
