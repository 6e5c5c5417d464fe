/*
 * Draws a ray in two clicks: the first click fixes the start point, and the second sets the
 * direction and creates a finished ray drawing. Between the two clicks each pointer move replaces
 * a dotted blue preview line that runs from the start point through the cursor to the edge of the
 * visible axis limits. The click counter, the start coordinates and the preview scatter are the
 * state shared by the pointer handlers and the cleanup calls. Activate, Deactivate and Reset clear
 * the counter and remove any preview, so a half-drawn ray is dropped when the tool changes.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

/// <summary>
/// Handler for ray drawings (two-click start-and-direction lines that extend to chart edge).
/// Draws a line from start point through a second point to the chart edge.
/// </summary>
public class RayHandler : ChartActionHandlerBase
{
    private readonly ChartController _chartController;
    private readonly List<SelectableDrawingObject> _selectableDrawings;
    private readonly string? _text;

    /// <summary>
    /// Counts 0, 1 or 2 clicks; it goes back to 0 once the second click has created the ray.
    /// </summary>
    private int _clickCount;
    private Scatter? _previewLine;
    /// <summary>
    /// Lets cleanup find the plot when no plot is passed in, as on Activate, Deactivate and Reset.
    /// </summary>
    private AvaPlot? _previewPlot;
    private double _startX;
    private double _startY;

    public RayHandler(
        IChartToolbarBridge bridge,
        List<SelectableDrawingObject> selectableDrawings,
        ChartController chartController,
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
        CleanupPreview();
    }

    public override void Deactivate()
    {
        CleanupPreview();
        base.Deactivate();
    }

    public override void Reset()
    {
        _clickCount = 0;
        CleanupPreview();
        base.Reset();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        _clickCount++;

        // The first press only stores the start point; nothing is drawn until the pointer moves.
        if (_clickCount == 1)
        {
            // First click: set start point
            _startX = coords.X;
            _startY = coords.Y;
            return true;
        }
        else if (_clickCount == 2)
        {
            // Second click: create the ray
            CleanupPreview(avaPlot);

            var start = new Coordinates(_startX, _startY);
            var ray = new RayDrawing(start, coords);

            // The controller is required here, unlike in the other handlers, so a generated name
            // and the KeepDrawing check are always available.
            var name = _chartController.GenerateDrawingName("Ray");
            if (ray.DrawingSettings is LineDrawingSettings settings)
            {
                settings.Name = name;
                settings.Text = _text;
            }

            ray.Render(avaPlot);
            _selectableDrawings.Add(ray);

            Bridge.NotifyChartState(ChartState.DrawingCompleted);
            // Resetting the counter right away lets the next press start a new ray when
            // KeepDrawing keeps the tool active.
            _clickCount = 0;

            avaPlot.Refresh();

            if (!_chartController.KeepDrawing)
            {
                _chartController.ResetToMouseMode();
            }

            return true;
        }

        return false;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        // Previews only between the first and second click.
        if (!IsActive || _clickCount != 1) return false;

        lock (avaPlot.Plot.Sync)
        {
            CleanupPreview(avaPlot);
            _previewPlot = avaPlot;

            // Calculate ray direction to the chart edge for the preview
            var axisLimits = avaPlot.Plot.Axes.GetLimits();
            var dx = coords.X - _startX;
            var dy = coords.Y - _startY;

            // Determine which edge to extend to based on direction
            var rightEdge = dx > 0;
            var targetX = rightEdge ? axisLimits.Right : axisLimits.Left;

            // Calculate corresponding Y at target X
            if (Math.Abs(dx) > 0.001)
            {
                var slope = dy / dx;
                var targetY = _startY + slope * (targetX - _startX);
                _previewLine = avaPlot.Plot.Add.Scatter(
                    new[] { _startX, targetX },
                    new[] { _startY, targetY });
            }
            else
            {
                // Nearly vertical
                var topEdge = dy > 0;
                var targetY = topEdge ? axisLimits.Top : axisLimits.Bottom;
                _previewLine = avaPlot.Plot.Add.Scatter(
                    new[] { _startX, _startX },
                    new[] { _startY, targetY });
            }

            _previewLine.Color = Colors.Blue.WithAlpha(0.7);
            _previewLine.LineWidth = 2;
            _previewLine.LineStyle.Pattern = LinePattern.Dotted;
            _previewLine.MarkerShape = MarkerShape.None;
            // The preview is drawn against the right Y axis.
            _previewLine.Axes.YAxis = avaPlot.Plot.Axes.Right;
        }

        avaPlot.Refresh();
        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }

    private void CleanupPreview(AvaPlot? avaPlot = null)
    {
        // Falls back to the stored plot when none is given.
        var plot = avaPlot ?? _previewPlot;
        if (_previewLine != null && plot != null)
        {
            lock (plot.Plot.Sync)
            {
                plot.Plot.Remove(_previewLine);
                _previewLine = null;
            }

            // A refresh happens only when the plot came from the stored field; callers that pass
            // their own plot refresh it themselves after adding the new content.
            if (avaPlot == null)
            {
                plot.Refresh();
            }
        }
    }
}
