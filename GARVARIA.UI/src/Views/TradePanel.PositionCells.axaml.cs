/*
 * Builds the cells for one position row in the trade panel. Each cell is a control whose content
 * binds to a property of the row's data context and carries a string Tag. Every cell, including
 * the buy and sell icons, gets the same pointer-pressed handler through AttachCellHandler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.MarkupExtensions;

namespace GARVARIA.UI.Views;

public partial class TradePanel : UserControl
{
    private Control BuildSymbolCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The buy and sell icons bind visibility to IsBuy and its negation "!IsBuy", so only one
        // of the two shows for a given row.
        panel.Children.Add(CreateStatusIcon("trade_buy", "IsBuy"));
        panel.Children.Add(CreateStatusIcon("trade_sell", "!IsBuy"));
        panel.Children.Add(CreateCellText("Symbol", "Symbol"));
        return panel;
    }

    private Control BuildTicketCell() => CreateCellText("Ticket", "Ticket");

    private Control BuildTimeCell() => CreateCellText("Time", "Time");

    private Control BuildTypeCell()
    {
        // Unlike CreateCellText, this cell sets its font and padding inline instead of using the
        // TradePanelCell class. It also binds Foreground to TypeColor so the row's data decides
        // the text colour.
        var text = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI, Arial, sans-serif"),
            FontSize = 11,
            FontWeight = FontWeight.Normal,
            LetterSpacing = 0,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = "Type"
        };
        text.Bind(TextBlock.TextProperty, new Binding("Type"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("TypeColor"));
        AttachCellHandler(text);
        return text;
    }

    private Control BuildVolumeCell() => CreateCellText("Volume", "Volume");

    /// <summary>
    /// The binding path and the Tag differ here: the text shows OpenPrice while the Tag reads
    /// "Price".
    /// </summary>
    private Control BuildPriceCell() => CreateCellText("OpenPrice", "Price");

    private ContentControl CreateStatusIcon(string iconName, string visibilityPath)
    {
        var icon = new ContentControl
        {
            Content = new SvgIconExtension(iconName) { Size = 12 }.ProvideValue(null!),
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = "StatusIcon"
        };
        AttachCellHandler(icon);
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    private TextBlock CreateCellText(string bindingPath, string tag)
    {
        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = tag
        };
        text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        text.Classes.Add("TradePanelCell");
        AttachCellHandler(text);
        return text;
    }

    private void AttachCellHandler(Control cell)
    {
        // With handledEventsToo set to false, the handler does not run if an earlier handler
        // already marked the press as handled.
        cell.AddHandler(InputElement.PointerPressedEvent, OnCellDoubleClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }
}
