namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// The "Loading…" layer over a chart's panel while its symbol loads. ChartController only takes it
/// down; nothing in the program puts one up, so there is never one to remove.
/// </summary>
public static class ChartRenderOverlay
{
    public static void Hide(ChartController controller)
    {
    }
}
