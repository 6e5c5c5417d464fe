/*
 * Builds in code the visual for one toolbar item, driven entirely by bindings to the item's data
 * context. BuildToolbarItem stacks a separator, a button, a toggle, a timeframe toggle and a
 * dropdown button in one Panel, and visibility bindings decide which of them shows. The helpers
 * supply the shared button sizing, the icon-plus-label content, the text colour binding and the
 * dropdown's menu. Converters and the base MenuItem theme are looked up by key with FindResource
 * while the visual is built; a failed lookup leaves the `as` cast null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using GARVARIA.UI.Converters;
using GARVARIA.UI.Models;
using GARVARIA.UI.Models.ToolsMenu;
using GARVARIA.UI.ViewModels;
using System;
using Microsoft.Extensions.DependencyInjection;
using Bramevo.Infrastructure.FutuApi.Quote;
using Bramevo.UI.Shell;
using GARVARIA.UI.Abstractions;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Notifications;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.Watchlist;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// Configurable toolbar component that displays buttons based on user configuration.
/// </summary>
public partial class ConfigurableToolbarView : UserControl
{
    /// <summary>
    /// Builds the visual for a single toolbar item: a separator, a button, a toggle,
    /// a timeframe toggle and a dropdown button, each shown according to the item.
    /// </summary>
    private Control BuildToolbarItem()
    {
        // A Panel draws all its children in the same cell, so the five controls overlap and are
        // told apart only by their IsVisible bindings.
        var root = new Panel();

        var separator = new Separator { Padding = new Thickness(0) };
        separator.Classes.Add("ToolbarItemSeparator");
        // EnumConverters.EqualTo with parameter "Separator" makes the separator visible only when
        // ItemType matches that value.
        separator.Bind(Visual.IsVisibleProperty, new Binding("ItemType")
        {
            Converter = EnumConverters.EqualTo,
            ConverterParameter = "Separator"
        });
        root.Children.Add(separator);

        // Unlike the other controls, the plain button takes its enabled state from IsButtonEnabled
        // and also binds Opacity.
        var button = new Button();
        ApplyIconButtonLayout(button);
        button.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsButtonEnabled"));
        button.Bind(Visual.IsVisibleProperty, new Binding("IsButton"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        button.Content = CreateIconWithLabel();
        root.Children.Add(button);

        var toggleButton = new ToggleButton();
        ApplyIconButtonLayout(toggleButton);
        toggleButton.Bind(Button.CommandProperty, new Binding("Command"));
        toggleButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        toggleButton.Bind(Visual.IsVisibleProperty, new Binding("IsToggle"));
        // The explicit TwoWay mode lets a click on the toggle write the new checked state back to
        // the item's IsChecked.
        toggleButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        toggleButton.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        toggleButton.Content = CreateIconWithLabel();
        root.Children.Add(toggleButton);

        // The timeframe toggle skips ApplyIconButtonLayout, so it gets no fixed 24-pixel height,
        // no "active" class and no icon, only the Label text.
        var timeframeButton = new ToggleButton { Margin = new Thickness(2, 0, 2, 0) };
        timeframeButton.Classes.Add("IconButton");
        timeframeButton.Classes.Add("TimeframeButton");
        timeframeButton.Bind(Button.CommandProperty, new Binding("Command"));
        timeframeButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        timeframeButton.Bind(Visual.IsVisibleProperty, new Binding("IsTimeframe"));
        timeframeButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        timeframeButton.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        var timeframeLabel = new TextBlock();
        timeframeLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        timeframeLabel.Classes.Add("TimeframeLabel");
        timeframeButton.Content = timeframeLabel;
        root.Children.Add(timeframeButton);

        // The dropdown has no Command binding; a click opens the Flyout, whose menu items carry
        // the commands.
        var dropdownButton = new Button();
        ApplyIconButtonLayout(dropdownButton);
        dropdownButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        dropdownButton.Bind(Visual.IsVisibleProperty, new Binding("IsDropdown"));
        dropdownButton.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        dropdownButton.Flyout = CreateDropdownFlyout();
        var dropdownContent = CreateIconWithLabel();
        // The arrow is added after the icon and label and takes the same TextColor binding, so it
        // matches the label's colour.
        var arrow = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10,
            Text = "▼"
        };
        arrow.Bind(TextBlock.ForegroundProperty, CreateTextColorBinding());
        dropdownContent.Children.Add(arrow);
        dropdownButton.Content = dropdownContent;
        root.Children.Add(dropdownButton);

        return root;
    }

    /// <summary>
    /// The parameter is Button, and ToggleButton derives from it, which lets one method style both
    /// kinds. The fixed 24-pixel height minus 4 padding on each side leaves 16 pixels, which
    /// matches the "16" size passed to the icon converter.
    /// </summary>
    private static void ApplyIconButtonLayout(Button button)
    {
        button.Classes.Add("IconButton");
        // BindClass adds or removes the "active" style class as the item's IsActive changes.
        button.BindClass("active", new Binding("IsActive"), null);
        button.Margin = new Thickness(0);
        button.MaxHeight = 24;
        button.MinHeight = 24;
        button.Padding = new Thickness(4);
    }

    /// <summary>
    /// Each call builds a new panel because a control can have only one parent, so each of the
    /// three buttons needs its own copy.
    /// </summary>
    private StackPanel CreateIconWithLabel()
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        var icon = new ContentControl();
        icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        // The converter receives Icon and IconColor together, plus the size "16" as its parameter,
        // and produces the icon content.
        icon.Bind(ContentControl.ContentProperty, new MultiBinding
        {
            Converter = this.FindResource("IconWithColorConverter") as IMultiValueConverter,
            ConverterParameter = "16",
            Bindings = { new Binding("Icon"), new Binding("IconColor") }
        });
        panel.Children.Add(icon);

        var label = new TextBlock
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, CreateTextColorBinding());
        // The label hides when ShowLabel is false, which leaves an icon-only button.
        label.Bind(Visual.IsVisibleProperty, new Binding("ShowLabel"));
        panel.Children.Add(label);

        return panel;
    }

    /// <summary>
    /// A new Binding is returned on each call, so the label and the dropdown arrow each get their
    /// own instance.
    /// </summary>
    private Binding CreateTextColorBinding()
    {
        return new Binding("TextColor")
        {
            Converter = this.FindResource("ColorConverter") as IValueConverter
        };
    }

    private MenuFlyout CreateDropdownFlyout()
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The flyout's menu items come from the item's Children.
        flyout.Bind(MenuFlyout.ItemsSourceProperty, new Binding("Children"));

        // Basing the theme on the existing MenuItem theme keeps the default look, while the
        // setters bind each generated menu item to its child item.
        var itemTheme = new ControlTheme(typeof(MenuItem))
        {
            BasedOn = this.FindResource(typeof(MenuItem)) as ControlTheme
        };
        itemTheme.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("Command")));
        itemTheme.Setters.Add(new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("Label")));
        itemTheme.Setters.Add(new Setter(InputElement.IsEnabledProperty, new Binding("IsEnabled")));
        // Binding each menu item's ItemsSource to Children turns nested children into submenus at
        // any depth.
        itemTheme.Setters.Add(new Setter(ItemsControl.ItemsSourceProperty, new Binding("Children")));
        itemTheme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Manrope")));
        itemTheme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 10d));
        itemTheme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium));
        // A FuncTemplate makes every menu item call BuildMenuItemIcon for its own icon control,
        // because one control instance cannot be shared among items.
        itemTheme.Setters.Add(new Setter(MenuItem.IconProperty, new FuncTemplate<Control>(BuildMenuItemIcon)));
        flyout.ItemContainerTheme = itemTheme;

        return flyout;
    }
}
