/*
 * Keeps the drag state for moving a toolbar group and builds a small icon presenter that shows
 * only when the data context has an icon key, turning that key and any custom image data into
 * content through a converter resource.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class ConfigurableToolbarView : UserControl
{
    // Drag state of the group being moved: its border, and the snapshot of it that follows the
    // pointer on the overlay layer.
    private Border? _draggedBorder;
    private Image? _ghostImage;
    private OverlayLayer? _ghostOverlay;

    /// <summary>
    /// None = 0 is the default, so an unset DropZone field reads as no drop zone.
    /// </summary>
    private enum DropZone
    {
        None = 0,
        SameRow = 1,
        BelowGroup = 2
    }

    // ── Label + icon ──
    private ContentControl BuildIconPresenter()
    {
        // The presenter is hidden while IconResourceKey is null or empty. Otherwise the converter
        // gets the key and CustomImageData with parameter "14", which matches the fixed 14 by 14
        // size.
        return new ContentControl
        {
            Width = 14,
            Height = 14,
            [!ContentControl.IsVisibleProperty] = new Avalonia.Data.Binding("IconResourceKey") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
            [!ContentControl.ContentProperty] = new Avalonia.Data.MultiBinding
            {
                Converter = (Avalonia.Data.Converters.IMultiValueConverter)this.FindResource("IconWithColorConverter")!,
                ConverterParameter = "14",
                Bindings =
                {
                    new Avalonia.Data.Binding("IconResourceKey"),
                    new Avalonia.Data.Binding("CustomImageData")
                }
            }
        };
    }
}
