using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// The toolbar's Forex Calculator (Fx Calc), built in code like CalculatorWindow: symbol, side,
    /// volume, open and close price in, margin, profit and pip value out (ForexCalculatorViewModel).
    /// </summary>
    public class ForexCalculatorWindow : CalculatorStyleWindow
    {
        public ForexCalculatorWindow() : base("Forex Calculator", 340)
        {
            // Six rows: five inputs, then Calculate.
            var form = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(16, 10, 16, 6),
                RowSpacing = 6,
                ColumnSpacing = 10
            };
            // All paths resolve against the window's DataContext. Without one, the fields stay
            // empty and Calculate has no command to run.
            AddRow(form, 0, "Symbol", Bound(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "SymbolNames", "SymbolName"));
            AddRow(form, 1, "Side", Bound(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "Sides", "Side"));
            // TwoWay, so whatever is typed is written back to the view model for Calculate to
            // read.
            AddRow(form, 2, "Volume (lots)", BoundText("Volume"));
            AddRow(form, 3, "Open price", BoundText("OpenPrice"));
            AddRow(form, 4, "Close price", BoundText("ClosePrice"));
            var calculate = new Button { Content = "Calculate", HorizontalAlignment = HorizontalAlignment.Right };
            calculate.Bind(Button.CommandProperty, new Binding("CalculateCommand"));
            Grid.SetRow(calculate, 5);
            Grid.SetColumn(calculate, 1);
            form.Children.Add(calculate);

            // Four rows: three results, then the message line.
            var results = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(16, 4, 16, 16),
                RowSpacing = 4,
                ColumnSpacing = 10
            };
            AddRow(results, 0, "Margin", BoundResult("Margin"));
            AddRow(results, 1, "Profit", BoundResult("Profit"));
            AddRow(results, 2, "Pip value", BoundResult("PipValue"));
            var message = new TextBlock { FontFamily = new FontFamily(ManropeFont), FontSize = 12, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            Grid.SetRow(message, 3);
            // The message spans both columns so a long text wraps across the full card width.
            Grid.SetColumnSpan(message, 2);
            results.Children.Add(message);

            // SetCard puts the header in row 0, the form in row 1 and the results in row 2.
            SetCard(form, results);
        }

        private static void AddRow(Grid grid, int row, string label, Control value)
        {
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily(ManropeFont), FontSize = 12 };
            BindResource(text, TextBlock.ForegroundProperty, "ChartOptionsSubTextBrush");
            Grid.SetRow(text, row);
            grid.Children.Add(text);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        private static ComboBox Bound(ComboBox box, string itemsPath, string selectedPath)
        {
            box.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            // Only the selection is TwoWay; the item list flows from the view model alone.
            box.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
            return box;
        }

        private static TextBox BoundText(string path)
        {
            var box = new TextBox();
            box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        private static TextBlock BoundResult(string path)
        {
            var text = new TextBlock { FontFamily = new FontFamily(ManropeFont), FontSize = 13, FontWeight = FontWeight.SemiBold };
            // Default binding mode, so results are display-only and never written back.
            text.Bind(TextBlock.TextProperty, new Binding(path));
            BindResource(text, TextBlock.ForegroundProperty, "ChartOptionsTitleTextBrush");
            return text;
        }
    }
}
