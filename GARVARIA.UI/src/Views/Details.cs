using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace GARVARIA.UI.Views;

/// <summary>
/// Quote details of the selected symbol (DetailsViewModel): header, bid and ask with the day's
/// range, and the daily change. The main view hands it its view model when it finds one.
/// </summary>
public class Details : UserControl
{
    public Details()
    {
        var grid = new Grid
        {
            Margin = new Thickness(8),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
        };

        var header = new TextBlock { FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Thickness(0, 0, 0, 6) };
        header.Bind(TextBlock.TextProperty, new Binding("SymbolHeaderText"));
        Grid.SetColumnSpan(header, 2);
        grid.Children.Add(header);

        AddRow(grid, 1, "Bid", "BidPrice", "F5");
        AddRow(grid, 2, "Bid high", "BidHigh", "F5");
        AddRow(grid, 3, "Bid low", "BidLow", "F5");
        AddRow(grid, 4, "Ask", "AskPrice", "F5");
        AddRow(grid, 5, "Ask high", "AskHigh", "F5");
        AddRow(grid, 6, "Ask low", "AskLow", "F5");
        AddRow(grid, 7, "Daily change %", "DailyChangePercent", "F2");

        Content = grid;
    }

    private static void AddRow(Grid grid, int row, string caption, string path, string format)
    {
        var label = new TextBlock { Text = caption, Opacity = 0.7, Margin = new Thickness(0, 1, 12, 1) };
        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        value.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = "{0:" + format + "}" });
        Grid.SetRow(label, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(label);
        grid.Children.Add(value);
    }
}
