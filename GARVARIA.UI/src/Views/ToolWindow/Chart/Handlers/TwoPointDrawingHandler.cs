/*
 * Draws any two-point object in two clicks and leaves its construction to a factory that takes the
 * start and end coordinates. The first press stores the start and sets a one-point preview list,
 * moves update that list to start and cursor, and the second press builds, names, renders and
 * registers the drawing. The click counter and start point are shared between presses and moves,
 * and Activate, Deactivate and Reset clear them or the preview. After a drawing is completed the
 * bridge is notified and the controller, if present and not set to keep drawing, returns to mouse
 * mode.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

/// <summary>
/// Generic two-point drawing handler that uses a factory function to create drawings.
/// </summary>
public class TwoPointDrawingHandler : ChartActionHandlerBase
{
    private readonly ChartController? _chartController;
    /// <summary>
    /// Called once per finished drawing with the first and second click points in that order.
    /// </summary>
    private readonly Func<Coordinates, Coordinates, SelectableDrawingObject> _factory;
    private readonly List<SelectableDrawingObject> _selectableDrawings;
    /// <summary>
    /// Used both as the prefix for generated names and as the plain name when there is no
    /// controller.
    /// </summary>
    private readonly string _toolName;
    private int _clickCount;
    private double _startX;
    private double _startY;

    public TwoPointDrawingHandler(
        IChartToolbarBridge bridge,
        List<SelectableDrawingObject> selectableDrawings,
        Func<Coordinates, Coordinates, SelectableDrawingObject> factory,
        string toolName,
        ChartController? chartController = null)
        : base(bridge)
    {
        _selectableDrawings = selectableDrawings;
        _factory = factory;
        _toolName = toolName;
        _chartController = chartController;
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
            PreviewPoints = new List<Coordinates> { new(_startX, _startY) };
            return true;
        }

        if (_clickCount == 2)
        {
            var name = _chartController?.GenerateDrawingName(_toolName) ?? _toolName;
            var drawing = _factory(new Coordinates(_startX, _startY), new Coordinates(coords.X, coords.Y));
            // Only the name is set here; a drawing without settings keeps whatever the factory
            // gave it.
            if (drawing.DrawingSettings != null)
            {
                drawing.DrawingSettings.Name = name;
            }

            drawing.Render(avaPlot);
            _selectableDrawings.Add(drawing);
            PreviewPoints = null;

            Bridge.NotifyChartState(ChartState.DrawingCompleted);
            // Resetting after completion lets the next press begin a new drawing while the tool
            // stays active.
            _clickCount = 0;

            avaPlot.Refresh();

            if (_chartController is { KeepDrawing: false }) _chartController.ResetToMouseMode();
            return true;
        }

        return false;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        // Returns false, with the preview left unchanged, before the first click.
        if (!IsActive || _clickCount != 1) return false;
        PreviewPoints = new List<Coordinates> { new(_startX, _startY), new(coords.X, coords.Y) };
        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }
}
