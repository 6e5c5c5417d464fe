using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GARVARIA.UI.Views.ToolWindow
{
    /// <summary>
    /// The toolbar's Forex Calculator (Fx Calc), built in code like CalculatorWindow: symbol, side,
    /// volume, open and close price in, margin, profit and pip value out (ForexCalculatorViewModel).
    /// </summary>
    public class ForexCalculatorWindow : Window
    {
        private const string ManropeFont = "Manrope";

        public ForexCalculatorWindow()
        {
            Title = "Forex Calculator";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SystemDecorations = SystemDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;

            var card = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = BuildCardGrid() };
            BindResource(card, Border.BackgroundProperty, "CalculatorCardBgBrush");
            BindResource(card, Border.BorderBrushProperty, "CalculatorCardBorderBrush");
            Content = card;
        }

        private Control BuildCardGrid()
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
            grid.Children.Add(BuildHeader());

            var form = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(16, 10, 16, 6),
                RowSpacing = 6,
                ColumnSpacing = 10
            };
            Grid.SetRow(form, 1);
            AddRow(form, 0, "Symbol", Bound(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "SymbolNames", "SymbolName"));
            AddRow(form, 1, "Side", Bound(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "Sides", "Side"));
            AddRow(form, 2, "Volume (lots)", BoundText("Volume"));
            AddRow(form, 3, "Open price", BoundText("OpenPrice"));
            AddRow(form, 4, "Close price", BoundText("ClosePrice"));
            var calculate = new Button { Content = "Calculate", HorizontalAlignment = HorizontalAlignment.Right };
            calculate.Bind(Button.CommandProperty, new Binding("CalculateCommand"));
            Grid.SetRow(calculate, 5);
            Grid.SetColumn(calculate, 1);
            form.Children.Add(calculate);
            grid.Children.Add(form);

            var results = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(16, 4, 16, 16),
                RowSpacing = 4,
                ColumnSpacing = 10
            };
            Grid.SetRow(results, 2);
            AddRow(results, 0, "Margin", BoundResult("Margin"));
            AddRow(results, 1, "Profit", BoundResult("Profit"));
            AddRow(results, 2, "Pip value", BoundResult("PipValue"));
            var message = new TextBlock { FontFamily = new FontFamily(ManropeFont), FontSize = 12, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            Grid.SetRow(message, 3);
            Grid.SetColumnSpan(message, 2);
            results.Children.Add(message);
            grid.Children.Add(results);
            return grid;
        }

        private Control BuildHeader()
        {
            var header = new Border { CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(16, 12, 16, 12) };
            header.PointerPressed += OnTitleBarPointerPressed;
            BindResource(header, Border.BackgroundProperty, "CalculatorHeaderBgBrush");

            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var title = new TextBlock
            {
                Text = "Forex Calculator",
                FontFamily = new FontFamily(ManropeFont),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(title, TextBlock.ForegroundProperty, "ChartOptionsTitleTextBrush");
            layout.Children.Add(title);

            var closeButton = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(6, 2) };
            Grid.SetColumn(closeButton, 1);
            closeButton.Click += OnCloseClick;
            layout.Children.Add(closeButton);

            header.Child = layout;
            return header;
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
            text.Bind(TextBlock.TextProperty, new Binding(path));
            BindResource(text, TextBlock.ForegroundProperty, "ChartOptionsTitleTextBrush");
            return text;
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press on the close button must not start a drag, so that its Click still fires.
            if (e.Source is Button || (e.Source as TextBlock)?.Parent is Button)
                return;
            BeginMoveDrag(e);
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
