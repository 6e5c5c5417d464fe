/*
 * Tells the renderer whether new data, a view change or a style change triggered a redraw.
 */
namespace GARVARIA.Infrastructure.Rendering
{
    public enum RenderReason
    {
        DataUpdate = 0,
        ViewUpdate = 1,
        StyleUpdate = 2
    }
}
