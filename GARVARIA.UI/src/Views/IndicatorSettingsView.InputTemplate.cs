/*
 * Builds in code the visual tree for one parameter row of the indicator settings window: a label
 * beside a cell that stacks one input per parameter kind. The row's data context must expose
 * Definition (Type, DisplayName, MinValue, MaxValue, EnumValues) plus NumericValue, BooleanValue
 * and StringValue, which the inputs bind to. Each input is also registered by name in the name
 * scope taken from the service provider, when one is supplied, and the outer grid is returned as
 * the row's root.
 */
namespace GARVARIA.UI.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using GARVARIA.UI.Converters;
#nullable disable
public partial class IndicatorSettingsView : Window {
    private partial class InputRowTemplate {
        /// <summary>
        /// Builds one parameter row: label in the auto-width column, all five inputs stacked in the
        /// same cell of the star column. Only the input whose kind matches Definition.Type is
        /// visible, so the inputs share one cell (each bound to the value of its kind) without overlapping.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider) {
            // Either the provider or the lookup may give null; every Register call below is
            // null-conditional, so the row still builds, but then no name is registered for its
            // inputs.
            INameScope nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            // Each input's visibility comes from the converter comparing Definition.Type with the
            // given kind name, so these strings must match the names the converter checks.
            Binding InputTypeIs(string inputType) => new Binding("Definition.Type") {
                Converter = IndicatorInputTypeConverter.Instance,
                ConverterParameter = inputType
            };

            // Column 0 sizes to the label's width and column 1 takes the rest; the margin indents
            // the row by 12 and leaves 16 below it before the next row.
            Grid grid = new Grid {
                Margin = new Thickness(12.0, 0.0, 0.0, 16.0),
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                }
            };

            TextBlock label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Definition.DisplayName"));
            label.Classes.Add("FieldLabel");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            label.HorizontalAlignment = HorizontalAlignment.Left;

            // This inner grid has no row or column definitions, so every input added to it lands
            // in its single cell. The left margin of 32 keeps a gap after the label, and MinWidth
            // 160 keeps the inputs usable when the label is long.
            Grid inputGrid = new Grid();
            grid.Children.Add(inputGrid);
            Grid.SetColumn(inputGrid, 1);
            inputGrid.Margin = new Thickness(32.0, 0.0, 0.0, 0.0);
            inputGrid.MinWidth = 160.0;

            NumericUpDown integerInput = new NumericUpDown();
            inputGrid.Children.Add(integerInput);
            integerInput.Name = "IntegerInput";
            nameScope?.Register("IntegerInput", integerInput);
            integerInput.Bind(Visual.IsVisibleProperty, InputTypeIs("Integer"));
            // Both numeric inputs bind NumericValue two-way, so a value entered in either one
            // reaches the same property; only Definition.Type decides which of them is shown.
            integerInput.Bind(NumericUpDown.ValueProperty, new Binding("NumericValue") { Mode = BindingMode.TwoWay });
            // When Definition.MinValue cannot be resolved the fallback string "0" goes through the
            // binding instead, giving a default range of 0 to 999999.
            integerInput.Bind(NumericUpDown.MinimumProperty, new Binding("Definition.MinValue") {
                Converter = ObjectToDoubleConverter.Instance,
                FallbackValue = "0"
            });
            integerInput.Bind(NumericUpDown.MaximumProperty, new Binding("Definition.MaxValue") {
                Converter = ObjectToDoubleConverter.Instance,
                FallbackValue = "999999"
            });
            // With clipping on, a value outside the bound range is clamped to it, for example
            // 1200000 becomes 999999 under the fallback maximum.
            integerInput.ClipValueToMinMax = true;
            integerInput.Increment = 1m;
            // Format "0" shows no decimals, and each step moves the value by 1, for example 5 to
            // 6.
            integerInput.FormatString = "0";

            NumericUpDown decimalInput = new NumericUpDown();
            inputGrid.Children.Add(decimalInput);
            decimalInput.Name = "DecimalInput";
            nameScope?.Register("DecimalInput", decimalInput);
            decimalInput.Bind(Visual.IsVisibleProperty, InputTypeIs("Decimal"));
            decimalInput.Bind(NumericUpDown.ValueProperty, new Binding("NumericValue") { Mode = BindingMode.TwoWay });
            // The decimal input takes the same bounds and fallbacks as the integer input.
            decimalInput.Bind(NumericUpDown.MinimumProperty, new Binding("Definition.MinValue") {
                Converter = ObjectToDoubleConverter.Instance,
                FallbackValue = "0"
            });
            decimalInput.Bind(NumericUpDown.MaximumProperty, new Binding("Definition.MaxValue") {
                Converter = ObjectToDoubleConverter.Instance,
                FallbackValue = "999999"
            });
            decimalInput.ClipValueToMinMax = true;
            decimalInput.Increment = 0.1m;
            // Each step moves by 0.1 and two decimals are shown, for example 1.50 stepping to
            // 1.60.
            decimalInput.FormatString = "0.00";

            CheckBox booleanInput = new CheckBox();
            inputGrid.Children.Add(booleanInput);
            booleanInput.Name = "BooleanInput";
            nameScope?.Register("BooleanInput", booleanInput);
            booleanInput.Bind(Visual.IsVisibleProperty, InputTypeIs("Boolean"));
            // The checkbox reads and writes BooleanValue, the only input bound to it.
            booleanInput.Bind(ToggleButton.IsCheckedProperty, new Binding("BooleanValue") { Mode = BindingMode.TwoWay });
            booleanInput.VerticalAlignment = VerticalAlignment.Center;

            ComboBox enumInput = new ComboBox();
            inputGrid.Children.Add(enumInput);
            enumInput.Name = "EnumInput";
            nameScope?.Register("EnumInput", enumInput);
            enumInput.Bind(Visual.IsVisibleProperty, InputTypeIs("Enum"));
            // The list of choices comes from Definition.EnumValues, and the chosen item is written
            // back to StringValue, which in turn selects the matching entry when the row loads.
            enumInput.Bind(ItemsControl.ItemsSourceProperty, new Binding("Definition.EnumValues"));
            enumInput.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("StringValue") { Mode = BindingMode.TwoWay });
            enumInput.Classes.Add("Input");

            ComboBox priceSourceInput = new ComboBox();
            inputGrid.Children.Add(priceSourceInput);
            priceSourceInput.Name = "PriceSourceInput";
            nameScope?.Register("PriceSourceInput", priceSourceInput);
            priceSourceInput.Bind(Visual.IsVisibleProperty, InputTypeIs("PriceSource"));
            // This input differs from the enum input only in the kind name that makes it visible;
            // both draw their choices from EnumValues and write to StringValue.
            priceSourceInput.Bind(ItemsControl.ItemsSourceProperty, new Binding("Definition.EnumValues"));
            priceSourceInput.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("StringValue") { Mode = BindingMode.TwoWay });
            priceSourceInput.Classes.Add("Input");

            // All five inputs stay in the tree; the hidden ones remain bound but take no space.
            return grid;
        }
    }
}
