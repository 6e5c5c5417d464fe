/*
 * Builds, in code, one row of an indicator settings form: a two-column grid with a label on the
 * left and a value editor on the right. Every binding is relative to the row's DataContext, so the
 * row shows whichever parameter object it inherits. A numeric box, a check box and a combo box
 * share the right-hand cell. Each one binds its visibility to Definition.InputType through the
 * same converter, with its own parameter, and binds its value two-way to its own property.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using GARVARIA.UI.Converters;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

public partial class IndicatorSettingsView : Window
{
    /// <summary>
    /// Each call returns a new row that keeps no state of its own, so the caller can build one row
    /// per parameter and set or inherit its DataContext.
    /// </summary>
    internal static Control BuildParameterRow()
    {
        var row = new Grid
        {
            Margin = new Thickness(12, 0, 0, 16),
            ColumnDefinitions = new ColumnDefinitions("120,200")
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Definition.DisplayName"));
        label.Classes.Add("FieldLabel");
        row.Children.Add(label);

        // All three editors sit in this one cell without columns, so they overlap; only the
        // converter-driven visibility decides which one the user sees.
        var editorHost = new Grid();
        Grid.SetColumn(editorHost, 1);
        row.Children.Add(editorHost);

        // ClipValueToMinMax clamps typed values to the bound Minimum and Maximum; the increment of
        // 1 and format "0" give whole-number steps and display.
        var numericEditor = new NumericUpDown
        {
            ClipValueToMinMax = true,
            Increment = decimal.Parse("1", CultureInfo.InvariantCulture),
            FormatString = "0"
        };
        numericEditor.Bind(Visual.IsVisibleProperty, new Binding("Definition.InputType")
        {
            Converter = IndicatorInputTypeConverter.Instance,
            ConverterParameter = "Integer"
        });
        numericEditor.Bind(NumericUpDown.ValueProperty, new Binding("NumericValue") { Mode = BindingMode.TwoWay });
        // If Definition.Minimum or Definition.Maximum cannot be resolved, the fallbacks give a
        // range of 0 to 1000.
        numericEditor.Bind(NumericUpDown.MinimumProperty, new Binding("Definition.Minimum")
        {
            Converter = ObjectToDoubleConverter.Instance,
            FallbackValue = "0"
        });
        numericEditor.Bind(NumericUpDown.MaximumProperty, new Binding("Definition.Maximum")
        {
            Converter = ObjectToDoubleConverter.Instance,
            FallbackValue = "1000"
        });
        editorHost.Children.Add(numericEditor);

        var booleanEditor = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        booleanEditor.Bind(Visual.IsVisibleProperty, new Binding("Definition.InputType")
        {
            Converter = IndicatorInputTypeConverter.Instance,
            ConverterParameter = "Boolean"
        });
        booleanEditor.Bind(ToggleButton.IsCheckedProperty, new Binding("BoolValue") { Mode = BindingMode.TwoWay });
        editorHost.Children.Add(booleanEditor);

        var enumEditor = new ComboBox();
        enumEditor.Bind(Visual.IsVisibleProperty, new Binding("Definition.InputType")
        {
            Converter = IndicatorInputTypeConverter.Instance,
            ConverterParameter = "Enum"
        });
        // The choices come from Definition.Options; SelectedOption is written back two-way when
        // the user picks one.
        enumEditor.Bind(ItemsControl.ItemsSourceProperty, new Binding("Definition.Options"));
        enumEditor.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
        enumEditor.Classes.Add("Input");
        editorHost.Children.Add(enumEditor);

        return row;
    }
}
