/*
 * Builds, in code rather than markup, the visual for one company search result in the register
 * window. Text and logo bind to properties of the card's inherited data context, while the badge
 * and icon read selection state from the nearest enclosing ListBoxItem through ListBoxItemBinding.
 * Every colour goes through BindResource, so brushes come from named resources rather than fixed
 * values. The card holds no state of its own, and each call returns a fresh, independent control
 * tree.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.ViewModels.Travaux;

namespace GARVARIA.UI.Views;

public partial class RegisterWindow : Window
{
    /// <summary>
    /// Binding paths are relative, so the card shows nothing useful until it, or an ancestor, has a
    /// data context that exposes Logo, Name and Domain.
    /// </summary>
    private static Control BuildCompanyResultCard()
    {
        var card = new Border
        {
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 4)
        };
        // The class name lets style selectors target these cards.
        card.Classes.Add("CompanyResultCard");

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,Auto"),
            ColumnSpacing = 8
        };
        card.Child = layout;

        // Logo
        var logoFrame = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        BindResource(logoFrame, Border.BackgroundProperty, "RegisterCard2BgBrush");
        BindResource(logoFrame, Border.BorderBrushProperty, "RegisterBorderBrush");

        var logo = new Image
        {
            Stretch = Stretch.Uniform,
            Width = 20,
            Height = 20
        };
        logo.Bind(Image.SourceProperty, new Binding("Logo"));
        // When Logo is null the image is hidden, leaving the empty framed square as a placeholder.
        logo.Bind(Visual.IsVisibleProperty, new Binding("Logo") { Converter = ObjectConverters.IsNotNull });
        logoFrame.Child = logo;
        layout.Children.Add(logoFrame);

        // Name and domain
        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);

        var name = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.ExtraBold
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "RegisterTitleTextBrush");
        details.Children.Add(name);

        var domain = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10
        };
        BindResource(domain, TextBlock.ForegroundProperty, "RegisterWatermarkBrush");
        domain.Inlines!.Add(new Run("Domain: "));
        domain.Inlines.Add(" ");
        var domainValue = new Run();
        domainValue.Bind(Run.TextProperty, new Binding("Domain"));
        BindResource(domainValue, TextElement.ForegroundProperty, "RegisterSubTextBrush");
        domain.Inlines.Add(domainValue);
        details.Children.Add(domain);

        layout.Children.Add(details);

        // Selection state
        var state = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(state, 2);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2)
        };
        BindResource(badge, Border.BackgroundProperty, "RegisterAccentWeakBrush");
        // The badge shows only while the enclosing item is selected.
        badge.Bind(Visual.IsVisibleProperty, ListBoxItemBinding("IsSelected"));

        var badgeText = new TextBlock
        {
            Text = "Selected",
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.ExtraBold
        };
        BindResource(badgeText, TextBlock.ForegroundProperty, "RegisterAccentBrush");
        badge.Child = badgeText;
        state.Children.Add(badge);

        var arrow = new PathIcon
        {
            Width = 10,
            Height = 10,
            Data = Geometry.Parse("M8.59,16.59L13.17,12L8.59,7.41L10,6l6,6l-6,6L8.59,16.59z"),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(arrow, PathIcon.ForegroundProperty, "RegisterWatermarkBrush");
        // The "!" prefix negates the value, so for any IsSelected value exactly one of the badge
        // and this icon is visible.
        arrow.Bind(Visual.IsVisibleProperty, ListBoxItemBinding("!IsSelected"));
        state.Children.Add(arrow);

        layout.Children.Add(state);

        return card;
    }

    /// <summary>
    /// FindAncestor with AncestorType walks up from the bound control to the first ListBoxItem. The
    /// path therefore resolves against that container, not against the data item.
    /// </summary>
    private static Binding ListBoxItemBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ListBoxItem)
        }
    };

    /// <summary>
    /// GetResourceObservable pushes a new value whenever the resource for the key changes, such as
    /// on a theme switch. The brush then updates without the card being rebuilt.
    /// </summary>
    private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
        => element.Bind(property, element.GetResourceObservable(key));
}
