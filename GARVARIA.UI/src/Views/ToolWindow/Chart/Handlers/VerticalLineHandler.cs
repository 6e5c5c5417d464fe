/*
 * Places a vertical line at the clicked X position, ignoring the click's Y. While the tool is
 * active each pointer move swaps in a gray dotted vertical line at the cursor as a preview, under
 * the plot's sync lock. A press removes that preview, renders a named line with optional text,
 * adds it to the shared selectable-drawings list and signals completion. Deactivate removes the
 * preview from the plot it was drawn on and refreshes it.
 */
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

/// <summary>
///     Handler for vertical line drawing (single-click vertical lines across the chart).
/// </summary>
public class VerticalLineHandler : ChartActionHandlerBase
{
    private readonly ChartController? _chartController;
    private readonly List<SelectableDrawingObject> _selectableDrawings;
    private readonly string? _text;
    /// <summary>
    /// The preview plottable and its plot are tracked so the preview can be taken off the same plot
    /// it was added to.
    /// </summary>
    private VerticalLine? _previewLine;
    private AvaPlot? _previewPlot;

    /// <summary>
    ///     Constructor for VerticalLineHandler.
    /// </summary>
    /// <param name="bridge">The toolbar bridge.</param>
    /// <param name="selectableDrawings">List of drawings to add to on completion.</param>
    /// <param name="chartController">Optional chart controller for reset after drawing.</param>
    public VerticalLineHandler(
        IChartToolbarBridge bridge,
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
        CleanupPreview();
    }

    public override void Deactivate()
    {
        // The plot is read before cleanup so it can still be refreshed afterwards.
        var previewPlot = _previewPlot;
        CleanupPreview(previewPlot);
        previewPlot?.Refresh();
        base.Deactivate();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        // Removes the hover preview so only the finished line remains at the click position.
        CleanupPreview(avaPlot);

        // Without a controller every line gets the fixed name "Vertical Line".
        var name = _chartController?.GenerateDrawingName("VerticalLine") ?? "Vertical Line";
        var vLine = new VerticalLineDrawing(coords.X);
        if (vLine.DrawingSettings is AxisLineDrawingSettings settings)
        {
            settings.Name = name;
            settings.Text = _text;
        }

        vLine.Render(avaPlot);
        _selectableDrawings.Add(vLine);

        Bridge.NotifyChartState(ChartState.DrawingCompleted);
        avaPlot.Refresh();

        // True for a null controller or KeepDrawing false; for null the following null-conditional
        // call does nothing.
        if (_chartController is not { KeepDrawing: true })
            _chartController?.ResetToMouseMode();

        return true;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        // The old preview is removed and the new one added under one lock, so a render sees either
        // the old or the new preview, not both.
        lock (avaPlot.Plot.Sync)
        {
            CleanupPreview(avaPlot);

            _previewLine = avaPlot.Plot.Add.VerticalLine(coords.X);
            _previewPlot = avaPlot;
            _previewLine.Color = Colors.Gray;
            _previewLine.LineWidth = 2;
            _previewLine.LinePattern = LinePattern.Dotted;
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
        // Cleanup needs an explicit plot; a call without one, as in Activate, leaves any preview
        // in place.
        if (_previewLine != null && avaPlot != null)
        {
            lock (avaPlot.Plot.Sync)
            {
                avaPlot.Plot.Remove(_previewLine);
                _previewLine = null;
            }
        }
    }
}
