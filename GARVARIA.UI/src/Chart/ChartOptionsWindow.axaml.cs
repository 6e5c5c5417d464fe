/*
 * Restyles an Avalonia chart-options window to match the chart colours its view model holds. Once
 * the window loads, it subscribes to the view model's property changes, posting a preview redraw
 * on every change and a window retheme when a colour or the scheme index changes. Retheming picks
 * a dark or light palette from the background's brightness, passes brushes to a recursive control
 * walk, then swaps white borders to a field surface.
 */
using Avalonia.Controls;
using System.Linq;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Interactivity;

namespace GARVARIA.UI.Chart;

public partial class ChartOptionsWindow : Window
{
    private Avalonia.Controls.Primitives.Popup? _activeColorPopup;

    public ChartOptionsWindow()
    {
        InitializeComponent();
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ChartOptionsViewModel chartOptionsVM)
        {
            chartOptionsVM.PropertyChanged += (_, args) =>
            {
                // Every property change queues a redraw on the UI thread rather than running it
                // inside the change notification.
                Avalonia.Threading.Dispatcher.UIThread.Post(RedrawPreview);
                if (args.PropertyName is nameof(ChartOptionsViewModel.BackgroundColor) or
                    nameof(ChartOptionsViewModel.ForegroundColor) or
                    nameof(ChartOptionsViewModel.GridColor) or
                    nameof(ChartOptionsViewModel.SelectedSchemeIndex))
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(ApplyWindowTheme);
                }
            };
            // The theme is applied at load only when a view model is present, while the preview
            // redraw below is posted in either case.
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyWindowTheme);
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(RedrawPreview);
    }

    private void ApplyWindowTheme()
    {
        if (DataContext is not ChartOptionsViewModel chartOptionsVM) return;

        var bg = chartOptionsVM.BackgroundColor;
        // Weighs channels with the Rec. 601 luma coefficients; a background of (40, 60, 90) gives
        // about 57 and counts as dark, while pure white gives 255 and counts as light.
        var isDark = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) < 128;

        var surfaceA = isDark
            ? Color.FromArgb(0xE8, 0x1E, 0x24, 0x38)
            : Color.FromArgb(0xE8, 0xF0, 0xF4, 0xF8);
        var surfaceB = isDark
            ? Color.FromArgb(0xA0, 0x22, 0x28, 0x40)
            : Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF);
        var surfaceC = isDark
            ? Color.FromArgb(0x90, 0x26, 0x2D, 0x48)
            : Color.FromArgb(0x90, 0xFF, 0xFF, 0xFF);
        var border = isDark
            ? Color.FromArgb(0x60, 0x54, 0x5F, 0x7F)
            : Color.FromArgb(0x50, 0xD0, 0xD8, 0xE0);
        var primary = isDark
            ? Color.Parse("#ECEFF4")
            : Color.Parse("#1C1C2E");
        var secondary = isDark
            ? Color.Parse("#B4BCD0")
            : Color.Parse("#5A6A8C");
        var subtle = isDark
            ? Color.Parse("#8892A8")
            : Color.Parse("#6B7A99");

        var primaryBrush = new SolidColorBrush(primary);
        var secondaryBrush = new SolidColorBrush(secondary);
        var subtleBrush = new SolidColorBrush(subtle);
        var surfaceBrushA = new SolidColorBrush(surfaceA);
        // This is the one brush not handed to the control walk; it is used only for the white
        // borders in the loop below.
        var fieldBrush = new SolidColorBrush(surfaceB);
        var surfaceBrushC = new SolidColorBrush(surfaceC);
        var borderBrush = new SolidColorBrush(border);

        if (Content is Control root)
        {
            var brushes = new ThemeBrushes
            {
                SurfaceBrushA = surfaceBrushA,
                SurfaceBrushC = surfaceBrushC,
                BorderBrush = borderBrush,
                PrimaryBrush = primaryBrush,
                SecondaryBrush = secondaryBrush,
                SubtleBrush = subtleBrush
            };
            ApplyThemeToControl(root, ref brushes);
        }

        foreach (var border2 in this.GetVisualDescendants().OfType<Border>())
        {
            // Borders whose parent is the window itself, and the colour swatches, are skipped and
            // keep their background.
            if (border2.Parent == this || border2.Classes.Contains("CoSection")) continue;
            if (border2.Background is not SolidColorBrush brush) continue;
            // Backgrounds with alpha at or below 0x60 are left alone, so only fairly opaque pure
            // white backgrounds get the field brush and border colour.
            if (brush.Color.A <= 0x60) continue;
            if (brush.Color.R != 255 || brush.Color.G != 255 || brush.Color.B != 255) continue;
            border2.Background = fieldBrush;
            border2.BorderBrush = borderBrush;
        }
    }
}
