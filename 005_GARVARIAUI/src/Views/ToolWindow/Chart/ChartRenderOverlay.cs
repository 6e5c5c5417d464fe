using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// A "Loading…" layer laid over a chart's panel while its symbol loads, one per controller.
/// Show puts it on the panel; Hide takes it off again (nothing happens when none is shown).
/// </summary>
public static class ChartRenderOverlay
{
    private static readonly ConditionalWeakTable<ChartController, Control> _overlays = new();

    public static void Show(ChartController controller, Panel host)
    {
        Hide(controller);
        var overlay = new Border
        {
            Child = new TextBlock { Text = "Loading…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        host.Children.Add(overlay);
        _overlays.AddOrUpdate(controller, overlay);
    }

    public static void Hide(ChartController controller)
    {
        if (!_overlays.TryGetValue(controller, out var overlay))
            return;
        (overlay.Parent as Panel)?.Children.Remove(overlay);
        _overlays.Remove(controller);
    }
}
