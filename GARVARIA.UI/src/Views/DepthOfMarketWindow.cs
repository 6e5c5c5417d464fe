using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Views;

/// <summary>
/// Small window over DepthOfMarketViewModel: the symbol's ask above its bid, with the spread and
/// the day's range, following the live quotes.
/// </summary>
public class DepthOfMarketWindow : Window
{
    public DepthOfMarketWindow()
    {
        Width = 260;
        Height = 200;
        CanResize = false;
        this.Bind(TitleProperty, new Binding("Title"));

        TextBlock Cell(string path, IBrush? brush = null, double size = 13)
        {
            var cell = new TextBlock { [!TextBlock.TextProperty] = new Binding(path), FontSize = size, HorizontalAlignment = HorizontalAlignment.Right };
            if (brush != null) cell.Foreground = brush;
            return cell;
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"), Margin = new Thickness(12) };
        void Row(int row, string label, Control value)
        {
            var text = new TextBlock { Text = label, Opacity = 0.7 };
            Grid.SetRow(text, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(text);
            grid.Children.Add(value);
        }
        Row(0, "Symbol", Cell("Symbol.Symbol"));
        Row(1, "Ask", Cell("Symbol.AskText", Brushes.IndianRed, 16));
        Row(2, "Bid", Cell("Symbol.BidText", Brushes.SteelBlue, 16));
        Row(3, "Spread", Cell("Symbol.SpreadText"));
        Row(4, "High / Low", new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 4, Children = { Cell("Symbol.HighText"), new TextBlock { Text = "/" }, Cell("Symbol.LowText") } });
        Content = grid;
    }
}
