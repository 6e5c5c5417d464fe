/*
 * Places a vertical chart marker with a single press. While the tool is active, every pointer move
 * replaces a dashed, half-transparent vertical line at the cursor's X. A press removes that
 * preview, renders a ChartMarkerDrawing at the pressed X, adds it to the shared selectable
 * drawings and notifies the bridge.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using Color = ScottPlot.Color;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Handlers;

public class ChartMarkerHandler : ChartActionHandlerBase
{
    private readonly ChartController? _chartController;
    private readonly List<SelectableDrawingObject> _selectableDrawings;

    private VerticalLine? _previewLine;
    /// <summary>
    /// Remembered on each move so that Deactivate can remove the preview without a plot argument.
    /// </summary>
    private AvaPlot? _previewPlot;

    public ChartMarkerHandler(IChartToolbarBridge bridge,
        List<SelectableDrawingObject> selectableDrawings, ChartController? chartController = null)
        : base(bridge)
    {
        _selectableDrawings = selectableDrawings;
        _chartController = chartController;
    }

    public override void Activate()
    {
        base.Activate();
        CleanupPreview(null);
    }

    public override void Deactivate()
    {
        CleanupPreview(_previewPlot);
        _previewPlot?.Refresh();
        base.Deactivate();
    }

    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive)
            return false;

        // The preview is removed before the real marker is rendered, so the two never overlap.
        CleanupPreview(avaPlot);

        var name = _chartController?.GenerateDrawingName("ChartMarker") ?? "Chart Marker";
        // Only the pressed X is used; the press's Y is ignored.
        var VerticalLine = new ChartMarkerDrawing(coords.X);
        if (VerticalLine.DrawingSettings is AxisLineDrawingSettings settings) settings.Name = name;
        VerticalLine.Render(avaPlot);
        _selectableDrawings.Add(VerticalLine);

        // Notify that drawing is complete
        Bridge.NotifyChartState(ChartState.DrawingCompleted);
        
        avaPlot.Refresh();

        if (_chartController is null or { KeepDrawing: false })
            _chartController?.ResetToMouseMode();

        return true;
    }

    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive)
            return false;

        lock (avaPlot.Plot.Sync)
        {
            // CleanupPreview takes the same lock again. C# locks are reentrant, so the nested lock
            // on the same thread does not block.
            CleanupPreview(avaPlot);
            _previewLine =
                avaPlot.Plot.Add.VerticalLine(coords.X);
            _previewPlot = avaPlot;
            // An alpha of 128 out of 255 makes the preview about half transparent.
            _previewLine.Color = new Color(138, 43, 226, 128);
            _previewLine.LineWidth = 2;
            _previewLine.LinePattern = LinePattern.Dashed;
        }

        avaPlot.Refresh();

        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }

    private void CleanupPreview(AvaPlot? avaPlot)
    {
        // There is nothing to remove when no preview exists or no plot is given, as when called
        // from Activate.
        if (_previewLine != null && avaPlot != null)
            lock (avaPlot.Plot.Sync)
            {
                avaPlot.Plot.Remove(_previewLine);
                _previewLine = null;
            }
    }
}
