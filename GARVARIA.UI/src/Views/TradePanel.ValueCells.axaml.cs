/*
 * Builds, in code, the cell controls for trade panel rows: value cells for open positions and
 * cells for pending orders. Each cell binds its text to a named property of the row's data
 * context. Each cell also carries a string tag for its column and sends pointer presses to one of
 * two handlers, one for positions and one for pending orders. The profit cell adds a delete button
 * whose command comes from the data context of the nearest enclosing UserControl rather than from
 * the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GARVARIA.UI.MarkupExtensions;

namespace GARVARIA.UI.Views;

/// <summary>
/// Trade panel with Positions tab.
/// </summary>
public partial class TradePanel : UserControl
{
    /// <summary>
    /// Font fallback list shared by the profit and pending type cells, which set their styling
    /// directly instead of taking the TradePanelCell class.
    /// </summary>
    private const string CellFontFamily = "Segoe UI, Arial, sans-serif";

    public TradePanel()
    {
        // The layout is built in code first, and InitializeComponent is then called with loadXaml
        // false, so no XAML file is loaded over it.
        BuildLayout();
        InitializeComponent(loadXaml: false);
    }

    /// <summary>
    /// The binding path resolves against the row's DataContext, and the tag is the string a shared
    /// handler can read from the sender to tell columns apart.
    /// </summary>
    private TextBlock CreateCell(string bindingPath, string tag, EventHandler<PointerPressedEventArgs> handler)
    {
        var cell = new TextBlock();
        cell.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        cell.Classes.Add("TradePanelCell");
        cell.HorizontalAlignment = HorizontalAlignment.Left;
        cell.Cursor = new Cursor(StandardCursorType.Hand);
        // Listening for both Direct and Bubble means the handler runs whether the press is raised
        // on the cell itself or bubbles up from a child.
        cell.AddHandler(InputElement.PointerPressedEvent, handler, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        cell.Tag = tag;
        return cell;
    }

    private static object? CreateIcon(string name, double size, Color? color = null)
    {
        var icon = new SvgIconExtension(name) { Size = size };
        // The color is only set when one is given; otherwise the extension keeps its own default.
        if (color.HasValue)
            icon.Color = color;
        return icon.ProvideValue(null!);
    }

    private Control BuildMarketValueCell() => CreateCell("MarketValue", "MarketValue", OnCellDoubleClick);

    private Control BuildSwapCell() => CreateCell("Interest", "Swap", OnCellDoubleClick);

    private Control BuildInterestCell() => CreateCell("Interest", "Interest", OnCellDoubleClick);

    private Control BuildProfitCell()
    {
        // The profit text takes the remaining width in the star column, and the delete button sits
        // in the Auto column sized to its icon.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var profit = new TextBlock();
        Grid.SetColumn(profit, 0);
        profit.Bind(TextBlock.TextProperty, new Binding("Profit"));
        profit.Bind(TextBlock.ForegroundProperty, new Binding("ProfitColor"));
        profit.FontFamily = new FontFamily(CellFontFamily);
        profit.FontSize = 11;
        profit.FontWeight = FontWeight.Normal;
        profit.LetterSpacing = 0.3;
        profit.Padding = new Thickness(4, 0, 4, 0);
        profit.VerticalAlignment = VerticalAlignment.Center;
        profit.HorizontalAlignment = HorizontalAlignment.Left;
        profit.TextAlignment = TextAlignment.Left;
        profit.Cursor = new Cursor(StandardCursorType.Hand);
        profit.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        profit.Tag = "Profit";
        grid.Children.Add(profit);

        var delete = new Button();
        Grid.SetColumn(delete, 4);
        delete.HorizontalAlignment = HorizontalAlignment.Right;
        delete.VerticalAlignment = VerticalAlignment.Center;
        // The row's DataContext is the position itself, so the command is looked up on the
        // DataContext of the nearest ancestor UserControl instead.
        delete.Bind(Button.CommandProperty, new Binding("DataContext.DeletePositionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // The "." path passes the whole row object as the command parameter.
        delete.Bind(Button.CommandParameterProperty, new Binding("."));
        delete.Background = Brushes.Transparent;
        delete.Padding = new Thickness(0);
        delete.Margin = new Thickness(2, 0, 4, 0);
        delete.Cursor = new Cursor(StandardCursorType.Hand);
        // Pressing the button does not move keyboard focus onto it.
        delete.Focusable = false;
        delete.Content = CreateIcon("close", 12, Color.FromUInt32(0xFFF53F42));
        grid.Children.Add(delete);

        return grid;
    }

    private Control BuildPendingSymbolCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The icon is wrapped in a ContentControl so that it can take a pointer handler and a tag
        // of its own.
        var statusIcon = new ContentControl();
        statusIcon.Content = CreateIcon("new_order", 12);
        statusIcon.Margin = new Thickness(4, 0, 4, 0);
        statusIcon.VerticalAlignment = VerticalAlignment.Center;
        statusIcon.Cursor = new Cursor(StandardCursorType.Hand);
        statusIcon.AddHandler(InputElement.PointerPressedEvent, OnPendingOrderCellDoubleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        statusIcon.Tag = "StatusIcon";
        panel.Children.Add(statusIcon);

        // The symbol text follows the status icon in the same horizontal panel.
        panel.Children.Add(CreateCell("Symbol", "Symbol", OnPendingOrderCellDoubleClick));
        return panel;
    }

    private Control BuildPendingTicketCell() => CreateCell("Ticket", "Ticket", OnPendingOrderCellDoubleClick);

    private Control BuildPendingTimeCell() => CreateCell("Time", "Time", OnPendingOrderCellDoubleClick);

    private Control BuildPendingTypeCell()
    {
        var type = new TextBlock();
        type.Bind(TextBlock.TextProperty, new Binding("Type"));
        // The text color is bound per row from TypeColor, so each order type can show its own
        // color.
        type.Bind(TextBlock.ForegroundProperty, new Binding("TypeColor"));
        type.FontFamily = new FontFamily(CellFontFamily);
        type.FontSize = 11;
        type.FontWeight = FontWeight.Normal;
        type.LetterSpacing = 0;
        type.Padding = new Thickness(4, 0, 4, 0);
        type.VerticalAlignment = VerticalAlignment.Center;
        type.HorizontalAlignment = HorizontalAlignment.Left;
        type.Cursor = new Cursor(StandardCursorType.Hand);
        type.AddHandler(InputElement.PointerPressedEvent, OnPendingOrderCellDoubleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        type.Tag = "Type";
        return type;
    }
}
