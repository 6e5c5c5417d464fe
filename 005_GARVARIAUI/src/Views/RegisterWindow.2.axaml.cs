using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GARVARIA.UI.Views;

public partial class RegisterWindow : Window
{
    public RegisterWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildEntryRow()
    {
        // Index, Title and Subtitle bind against the inherited DataContext, so each list item must
        // expose those properties.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Index"),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        });

        // MinWidth 40 plus Spacing 8 starts the subtitle at least 48 units after the title's
        // start, so short titles line up and longer ones push it right. The dynamic brush
        // recolours the title when the theme changes.
        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.ExtraBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("RegisterTitleTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 40
        });

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Subtitle"),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("RegisterSubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        return row;
    }
}
