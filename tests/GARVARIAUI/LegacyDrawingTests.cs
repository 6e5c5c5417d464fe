/*
 * Tests the chart's drawing tools on a ScottPlot AvaPlot under the headless platform. A trend-line
 * handler builds a line from press, move and press. DrawingSelectionManager then hit-tests and
 * deletes it. A steep ray is hit-tested along its own direction, and a vertical-line preview must
 * go when its handler is deactivated. Selection needs a render first, since hits are measured
 * against the last rendered pixel size.
 */
using Avalonia.Headless.XUnit;
using GARVARIA.UI.Views.ToolWindow.Chart;
using GARVARIA.UI.Views.ToolWindow.Chart.Handlers;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;
using ScottPlot;
using ScottPlot.Avalonia;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class LegacyDrawingTests
{
    [AvaloniaFact]
    public void Trend_line_drawn_with_two_clicks_is_picked_on_the_line_and_deleted()
    {
        var avaPlot = new AvaPlot();
        var plot = avaPlot.Plot;
        var drawings = new List<SelectableDrawingObject>();
        // The handler gets an empty DrawingObject list and the selectable list. The finished line
        // is expected to land in the selectable list.
        var handler = new TrendLineHandler(ChartToolbarBridge.Instance, new List<DrawingObject>(), drawings);

        handler.Activate();
        handler.OnPointerPressed(new Coordinates(10, 20), avaPlot);
        handler.OnPointerMoved(new Coordinates(50, 40), avaPlot);
        handler.OnPointerPressed(new Coordinates(90, 60), avaPlot);

        var line = Assert.IsType<TrendLineDrawing>(Assert.Single(drawings));
        Assert.Contains(line.Plottable!, plot.GetPlottables());

        // Hit tests work in pixels of the last render.
        plot.Axes.SetLimits(0, 100, 0, 100, plot.Axes.Bottom, plot.Axes.Right);
        // At 800×600 with limits 0–100, one unit is 8 px across and 6 px up. The miss at (50, 90)
        // lies 50 units, about 300 px, above the line's y = 40 at x = 50.
        plot.RenderInMemory(800, 600);
        var selection = new DrawingSelectionManager(drawings);
        Assert.False(selection.TrySelect(new Coordinates(50, 90), avaPlot));
        Assert.True(selection.TrySelect(new Coordinates(50, 40), avaPlot));
        Assert.Same(line, selection.SelectedDrawing);

        selection.DeleteSelected(avaPlot);
        Assert.Empty(drawings);
        Assert.Empty(plot.GetPlottables());
    }

    [AvaloniaFact]
    public void Steep_ray_is_picked_along_its_own_line()
    {
        var avaPlot = new AvaPlot();
        var plot = avaPlot.Plot;
        plot.Axes.SetLimits(0, 100, 0, 100, plot.Axes.Bottom, plot.Axes.Right);
        // Slope 20: the ray leaves the view through the top edge at x = 14.5, not at the right edge.
        var ray = new RayDrawing(new Coordinates(10, 10), new Coordinates(12, 50));
        // The ray must be rendered into the plot before the in-memory render, or there is nothing
        // to hit.
        ray.Render(avaPlot);
        plot.RenderInMemory(800, 600);

        var selection = new DrawingSelectionManager(new List<SelectableDrawingObject> { ray });
        Assert.False(selection.TrySelect(new Coordinates(60, 60), avaPlot));
        // At x = 13 the ray's y is 10 + 20 × 3 = 70, so this point lies on the ray inside the
        // view. (60, 60) is far from it.
        Assert.True(selection.TrySelect(new Coordinates(13, 70), avaPlot));
    }

    [AvaloniaFact]
    public void Vertical_line_preview_goes_when_another_tool_is_chosen()
    {
        var avaPlot = new AvaPlot();
        var handler = new VerticalLineHandler(ChartToolbarBridge.Instance, new List<SelectableDrawingObject>());

        handler.Activate();
        handler.OnPointerMoved(new Coordinates(40, 50), avaPlot);
        // Moving with the tool active but before any click is expected to add exactly one preview
        // plottable.
        Assert.Single(avaPlot.Plot.GetPlottables());

        handler.Deactivate();
        Assert.Empty(avaPlot.Plot.GetPlottables());
    }
}
