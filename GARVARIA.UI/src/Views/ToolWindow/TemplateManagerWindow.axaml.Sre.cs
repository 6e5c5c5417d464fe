/*
 * Builds, in code rather than markup, the card that each saved template shows in the window's
 * list: a gradient icon tile, the template's name with its size and save time beneath, and a
 * delete button. The static data template ignores the item and parent it is given and calls the
 * builder afresh for every item, so no controls are shared between cards. Colours come from theme
 * resources looked up through each control, so the cards follow resource changes. Text comes from
 * bindings against the item's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class TemplateManagerWindow : global::Avalonia.Controls.Window
{
    // Item template for the saved template list.
    private static readonly IDataTemplate TemplateItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTemplateItem());

    /// <summary>
    /// Builds one card per list item; every data binding is relative to the item's DataContext, so
    /// the item must expose Name, FileSizeDisplay, SavedAt and Path (TemplateFileInfo).
    /// </summary>
    private static Control BuildTemplateItem()
    {
        // Nothing here sets the card's padding or background, so its look comes only from styles
        // matching the TplItemCard class.
        var card = new Border();
        card.Classes.Add("TplItemCard");

        // The icon and delete button size to their content, and the details column takes all the
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        var icon = new Border
        {
            Width = 36.0,
            Height = 36.0,
            CornerRadius = new CornerRadius(10.0),
            Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1.0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Border.BorderBrushProperty, icon.GetResourceObservable("ToolGlassInnerCardBorderBrush"));

        // Gradient stops are not styled elements, so their colours are resolved through the icon's
        // resource lookup. The gradient runs diagonally from the accent colour at the top-left to
        // the dark accent at the bottom-right.
        var accentStop = new GradientStop { Offset = 0.0 };
        accentStop.Bind(GradientStop.ColorProperty, icon.GetResourceObservable("ToolGlassAccentColor"));
        var accentDarkStop = new GradientStop { Offset = 1.0 };
        accentDarkStop.Bind(GradientStop.ColorProperty, icon.GetResourceObservable("ToolGlassAccentDarkColor"));

        var iconBackground = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative)
        };
        iconBackground.GradientStops.Add(accentStop);
        iconBackground.GradientStops.Add(accentDarkStop);
        icon.Background = iconBackground;

        // The shadow colour is a fixed value, not a resource, so it stays the same when theme
        // resources change.
        icon.Effect = new DropShadowEffect
        {
            Color = Color.FromUInt32(0xFF5C6BC0),
            OffsetX = 0.0,
            OffsetY = 2.0,
            BlurRadius = 6.0,
            Opacity = 0.2
        };

        icon.Child = new TextBlock
        {
            Text = "📋",
            FontSize = 14.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(icon);

        var details = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2.0
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var nameText = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 12.0,
            FontWeight = FontWeight.Bold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("ToolGlassPrimaryTextBrush"));
        details.Children.Add(nameText);

        var infoRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };
        details.Children.Add(infoRow);

        var sizeText = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 8.0,
            FontWeight = FontWeight.Medium
        };
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("ToolGlassMutedTextBrush"));
        // StringFormat wraps the bound text, so a FileSizeDisplay of "12 KB" renders as "Size: 12
        // KB".
        sizeText.Bind(TextBlock.TextProperty, new Binding("FileSizeDisplay") { StringFormat = "Size: {0}" });
        infoRow.Children.Add(sizeText);

        var modifiedText = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 8.0,
            FontWeight = FontWeight.Medium
        };
        modifiedText.Bind(TextBlock.ForegroundProperty, modifiedText.GetResourceObservable("ToolGlassMutedTextBrush"));
        // The format shows the date and the time down to minutes, with no seconds, after a bullet
        // that separates it from the size.
        modifiedText.Bind(TextBlock.TextProperty, new Binding("SavedAt") { StringFormat = "• {0:yyyy-MM-dd HH:mm}" });
        infoRow.Children.Add(modifiedText);

        // The trailing U+FE0F variation selector asks for emoji presentation of the wastebasket
        // glyph.
        var deleteButton = new Button
        {
            Content = "🗑\uFE0F",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("TplDelBtn");
        // No Click handler is attached here. Whatever handles the press must read the template's
        // file path from Tag to know which file to delete.
        deleteButton.Bind(Control.TagProperty, new Binding("Path"));
        ToolTip.SetTip(deleteButton, "Delete this template");
        grid.Children.Add(deleteButton);

        return card;
    }
}
