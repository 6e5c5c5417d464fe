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
        var handler = new TrendLineHandler(ChartToolbarBridge.Instance, new List<DrawingObject>(), drawings);

        handler.Activate();
        handler.OnPointerPressed(new Coordinates(10, 20), avaPlot);
        handler.OnPointerMoved(new Coordinates(50, 40), avaPlot);
        handler.OnPointerPressed(new Coordinates(90, 60), avaPlot);

        var line = Assert.IsType<TrendLineDrawing>(Assert.Single(drawings));
        Assert.Contains(line.Plottable!, plot.GetPlottables());

        // Hit tests work in pixels of the last render.
        plot.Axes.SetLimits(0, 100, 0, 100, plot.Axes.Bottom, plot.Axes.Right);
        plot.RenderInMemory(800, 600);
        var selection = new DrawingSelectionManager(drawings);
        Assert.False(selection.TrySelect(new Coordinates(50, 90), avaPlot));
        Assert.True(selection.TrySelect(new Coordinates(50, 40), avaPlot));
        Assert.Same(line, selection.SelectedDrawing);

        selection.DeleteSelected(avaPlot);
        Assert.Empty(drawings);
        Assert.Empty(plot.GetPlottables());
    }
}
