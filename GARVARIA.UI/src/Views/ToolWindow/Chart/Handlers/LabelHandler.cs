/*
 * Places a text label on the chart with one click and shows a gray preview label that follows the
 * cursor while the tool is active. Each pointer move removes the previous preview and renders a
 * new one under the plot's sync lock. A press removes the preview, renders a named label at the
 * click point and adds it to the shared selectable-drawings list. It then signals completion to
 * the bridge and returns the chart to mouse mode unless the controller asks to keep drawing.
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
/// Single-click drawing tool: places a label anchored to the clicked point.
/// </summary>
public class LabelHandler : ChartActionHandlerBase
{
    private readonly string _defaultText;
    private readonly string _namePrefix;
    private readonly List<SelectableDrawingObject> _selectableDrawings;
    private readonly ChartController? _chartController;
    /// <summary>
    /// The current hover preview and the plot it was rendered on; both are kept so the preview can
    /// be removed before the next one is drawn or when the tool is switched off.
    /// </summary>
    private LabelDrawing? _previewLabel;
    private AvaPlot? _previewPlot;

    public LabelHandler(
        IChartToolbarBridge bridge,
        List<DrawingObject> drawingObjects,
        List<SelectableDrawingObject> selectableDrawings,
        ChartController? chartController = null,
        string defaultText = "Label",
        string namePrefix = "Label")
        : base(bridge)
    {
        _selectableDrawings = selectableDrawings;
        _chartController = chartController;
        _defaultText = defaultText;
        _namePrefix = namePrefix;
    }

    public override void Activate()
    {
        base.Activate();
        CleanupPreview();
    }

    public override void Deactivate()
    {
        // The plot is passed on only while a preview exists, so a deactivation with nothing on
        // screen triggers no extra refresh.
        var plot = _previewLabel != null ? _previewPlot : null;
        CleanupPreview(plot);
        plot?.Refresh();
        base.Deactivate();
    }

    /// <summary>
    /// Left-click: create a finalized (selectable) label at the click point.
    /// </summary>
    public override bool OnPointerPressed(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        // Removes the gray preview first; otherwise it would stay on the chart beside the finished
        // label.
        CleanupPreview(avaPlot);

        // Without a controller the prefix itself becomes the name, so several labels can share one
        // name.
        var name = _chartController?.GenerateDrawingName(_namePrefix) ?? _namePrefix;

        var label = new LabelDrawing(coords, _defaultText, 12);
        if (label.DrawingSettings is TextDrawingSettings textSettings)
            textSettings.Name = name;
        label.Render(avaPlot);

        _selectableDrawings.Add(label);

        Bridge.NotifyChartState(ChartState.DrawingCompleted);
        avaPlot.Refresh();

        // With no controller the null-conditional call does nothing, so the handler simply stays
        // active.
        if (_chartController == null || !_chartController.KeepDrawing)
            _chartController?.ResetToMouseMode();

        return true;
    }

    /// <summary>
    /// Hover: preview a gray label at the cursor position.
    /// </summary>
    public override bool OnPointerMoved(Coordinates coords, AvaPlot avaPlot)
    {
        if (!IsActive) return false;

        // Removing and re-adding the preview under the plot's lock keeps a render from seeing a
        // half-updated plottable list; the refresh runs after the lock is released.
        lock (avaPlot.Plot.Sync)
        {
            CleanupPreview(avaPlot);

            _previewLabel = new LabelDrawing(coords, _defaultText, 12);
            if (_previewLabel.DrawingSettings is TextDrawingSettings textSettings)
            {
                textSettings.Color = Colors.Gray;
                textSettings.BackgroundColor = Colors.Gray.WithAlpha(100);
            }
            _previewLabel.Render(avaPlot);
            _previewPlot = avaPlot;
        }

        avaPlot.Refresh();
        return true;
    }

    public override bool OnPointerReleased(Coordinates coords, AvaPlot avaPlot)
    {
        return false;
    }

    /// <summary>
    /// Does nothing unless both a preview and a plot are given, so a call without a plot leaves any
    /// preview in place.
    /// </summary>
    private void CleanupPreview(AvaPlot? avaPlot = null)
    {
        if (_previewLabel != null && avaPlot != null)
        {
            lock (avaPlot.Plot.Sync)
            {
                _previewLabel.Remove(avaPlot);
                _previewLabel = null;
            }
        }
    }
}
