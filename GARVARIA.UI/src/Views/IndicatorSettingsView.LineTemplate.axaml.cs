/*
 * Builds, in code rather than markup, the card that edits one indicator line: a bordered three-row
 * grid holding the period offset, a remove button, the color, style and width pickers, a
 * description box and a visibility check box. Each input is bound two-way to a property of the
 * card's DataContext, so edits flow straight back into that line object. The remove button reaches
 * past the line to the command on the enclosing ItemsControl's DataContext and passes the line
 * itself as the parameter. Colors come from dynamic resources, so the card follows resource
 * changes without being rebuilt.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GARVARIA.UI.Converters;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>
/// Dialog for editing indicator configurations.
/// </summary>
public partial class IndicatorSettingsView : Window
{
    /// <summary>
    /// Builds the card used to edit a single indicator line.
    /// </summary>
    private static Control BuildIndicatorLineTemplate()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The indexer with ! attaches the resource as a binding rather than a fixed value, so the
        // brush updates whenever the resource it names is replaced.
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("FormBackgroundBrush");
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension("FormInputBorderBrush");

        // Three Auto rows, each as tall as its content; the rows below are placed by Grid.SetRow.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
        card.Child = layout;

        // Row 0: period offset and remove button
        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(headerRow, 0);
        layout.Children.Add(headerRow);

        var offsetPanel = new StackPanel();
        Grid.SetColumn(offsetPanel, 0);
        headerRow.Children.Add(offsetPanel);
        offsetPanel.Children.Add(CreateFieldLabel("Period Offset"));

        // Whole numbers only, from -500 to 500, shown with no decimals.
        var offsetInput = new NumericUpDown
        {
            Minimum = -500,
            Maximum = 500,
            Increment = 1,
            FormatString = "0",
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // TwoWay writes each change back to PeriodOffset on the line bound as DataContext.
        offsetInput[!NumericUpDown.ValueProperty] = new Binding("PeriodOffset") { Mode = BindingMode.TwoWay };
        offsetPanel.Children.Add(offsetInput);

        var removeButton = new Button
        {
            Content = "Remove",
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(removeButton, 1);
        // The card's DataContext is the line, so the command is looked up on the DataContext of
        // the nearest ItemsControl ancestor; outside such a control the binding finds no source
        // and the button has no command.
        removeButton[!Button.CommandProperty] = new Binding("DataContext.RemoveLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };
        // A path-less Binding yields the DataContext itself, so the command receives the very line
        // to remove.
        removeButton[!Button.CommandParameterProperty] = new Binding();
        removeButton.Classes.Add("SecondaryButton");
        headerRow.Children.Add(removeButton);

        // Row 1: line color, style and width
        var styleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(styleRow, 1);
        layout.Children.Add(styleRow);

        var colorPanel = new StackPanel();
        Grid.SetColumn(colorPanel, 0);
        styleRow.Children.Add(colorPanel);
        colorPanel.Children.Add(CreateFieldLabel("Line Color"));

        var colorCombo = new ComboBox
        {
            ItemsSource = EnumConverters.ColorOptions,
            Height = 36
        };
        // The combo shows a selection only when LineColor equals one of the ColorOptions items;
        // picking an item writes that item back.
        colorCombo[!ComboBox.SelectedItemProperty] = new Binding("LineColor") { Mode = BindingMode.TwoWay };
        colorPanel.Children.Add(colorCombo);

        var lineStylePanel = new StackPanel();
        Grid.SetColumn(lineStylePanel, 1);
        styleRow.Children.Add(lineStylePanel);
        lineStylePanel.Children.Add(CreateFieldLabel("Line Style"));

        var lineStyleCombo = new ComboBox
        {
            ItemsSource = EnumConverters.LineStyleOptions,
            Height = 36
        };
        lineStyleCombo[!ComboBox.SelectedItemProperty] = new Binding("LineStyle") { Mode = BindingMode.TwoWay };
        lineStylePanel.Children.Add(lineStyleCombo);

        var widthPanel = new StackPanel();
        Grid.SetColumn(widthPanel, 2);
        styleRow.Children.Add(widthPanel);
        widthPanel.Children.Add(CreateFieldLabel("Line Width"));

        // Line width is limited to whole values from 1 to 10.
        var widthInput = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 10,
            Increment = 1,
            FormatString = "0",
            Height = 36
        };
        widthInput[!NumericUpDown.ValueProperty] = new Binding("LineWidth") { Mode = BindingMode.TwoWay };
        widthPanel.Children.Add(widthInput);

        // Row 2: description and visibility
        var detailsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        Grid.SetRow(detailsRow, 2);
        layout.Children.Add(detailsRow);

        var descriptionPanel = new StackPanel();
        Grid.SetColumn(descriptionPanel, 0);
        detailsRow.Children.Add(descriptionPanel);
        descriptionPanel.Children.Add(CreateFieldLabel("Description"));

        var descriptionInput = new TextBox
        {
            Height = 36,
            Watermark = "e.g., Fast MA"
        };
        descriptionInput[!TextBox.TextProperty] = new Binding("Description") { Mode = BindingMode.TwoWay };
        descriptionPanel.Children.Add(descriptionInput);

        // Bottom alignment lines the check box up with the text box instead of with the label
        // above it.
        var visibilityPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(visibilityPanel, 1);
        detailsRow.Children.Add(visibilityPanel);

        var visibleCheck = new CheckBox
        {
            Content = "Visible",
            Margin = new Thickness(0, 0, 0, 4)
        };
        visibleCheck[!CheckBox.IsCheckedProperty] = new Binding("IsVisible") { Mode = BindingMode.TwoWay };
        visibilityPanel.Children.Add(visibleCheck);

        // The returned card has no DataContext of its own; its bindings resolve against whatever
        // line it is later given.
        return card;
    }

    /// <summary>
    /// Gives every field the same small caption, with a 4 px gap above its input and a foreground
    /// taken from the FormLabelBrush resource.
    /// </summary>
    private static TextBlock CreateFieldLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4)
        };
        label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FormLabelBrush");
        return label;
    }
}
