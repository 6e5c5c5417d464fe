// Stand-in for the ScottPlot.Avalonia package's AvaPlot control. The package is served only for
// Avalonia 12, and this program is built on Avalonia 11; this control keeps the members the
// program calls and hands the drawing to the served ScottPlot core through Avalonia's Skia canvas.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.Avalonia;

public class AvaPlot : Control, IPlotControl
{
    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1f;

    public AvaPlot()
    {
        Plot = new Plot();
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        ClipToBounds = true;
    }

    public void Refresh() => InvalidateVisual();

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    public void ShowContextMenu(Pixel position) { }

    public float DetectDisplayScale() => DisplayScale;

    public void SetCursor(Cursor cursor) { }

    public override void Render(DrawingContext context)
    {
        context.Custom(new PlotDrawOperation(new Rect(Bounds.Size), Plot));
    }

    private sealed class PlotDrawOperation(Rect bounds, Plot plot) : ICustomDrawOperation
    {
        public Rect Bounds => bounds;
        public bool HitTest(Point p) => bounds.Contains(p);
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature feature)
                return;
            using var lease = feature.Lease();
            SKCanvas canvas = lease.SkCanvas;
            lock (plot.Sync)
            {
                plot.Render(canvas, (int)bounds.Width, (int)bounds.Height);
            }
        }
    }
}
