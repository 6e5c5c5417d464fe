/*
 * Builds the cells of a trade-history grid. Each static builder creates a TextBlock, or for
 * take-profit a Border wrapping one, and binds it by property name to the row object in its data
 * context. It adds the HistoryGridCell style class and returns the control. Prices use five fixed
 * decimals and money or volume values use two. Colour comes from CloseReasonColorConverter on the
 * take-profit cell and from ProfitColorConverter on the profit cell, which is the only builder
 * that uses serviceProvider. The builders share no state, so every call returns new controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Converters;
namespace GARVARIA.UI.Views;
public partial class HistoryViews : UserControl
{
    /// <summary>
    /// The Border lets the cell's background be coloured apart from its text. Both colours come
    /// from the same four row values and differ only by the ConverterParameter, "TPBg" for the
    /// background and "TP" for the foreground.
    /// </summary>
    private static Control BuildTakeProfitCell(IServiceProvider serviceProvider)
    {
        var border = new Border
        {
            Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
            CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0)
        };
        // The Border's background converter receives ClosePrice, StopLoss, TakeProfit and Comment
        // by position, just like the text's foreground binding below. Both binding lists must keep
        // the same order.
        border.Bind(Border.BackgroundProperty, new MultiBinding
        {
            ConverterParameter = "TPBg",
            Converter = new CloseReasonColorConverter(),
            Bindings =
            {
                new Binding("ClosePrice"),
                new Binding("StopLoss"),
                new Binding("TakeProfit"),
                new Binding("Comment")
            }
        });
        var text = new TextBlock();
        // The TextBlock takes no data context of its own, so its bindings resolve against the same
        // row object the Border inherits.
        border.Child = text;
        // F5 pads or rounds to five decimals, so 1.2345 shows as 1.23450.
        text.Bind(TextBlock.TextProperty, new Binding("TakeProfit") { StringFormat = "{0:F5}" });
        text.Classes.Add("HistoryGridCell");
        // The binding order ClosePrice, StopLoss, TakeProfit, Comment gives the converter its
        // values by position, so reordering these bindings changes which value it reads in each
        // slot.
        text.Bind(TextBlock.ForegroundProperty, new MultiBinding
        {
            ConverterParameter = "TP",
            Converter = new CloseReasonColorConverter(),
            Bindings =
            {
                new Binding("ClosePrice"),
                new Binding("StopLoss"),
                new Binding("TakeProfit"),
                new Binding("Comment")
            }
        });
        return border;
    }
    private static Control BuildCommissionCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        // F2 rounds to two decimals, so -0.7 shows as -0.70.
        text.Bind(TextBlock.TextProperty, new Binding("Commission") { StringFormat = "{0:F2}" });
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildProfitLossCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("ProfitLoss") { StringFormat = "{0:F2}" });
        text.Classes.Add("HistoryGridCell");
        // Setting both the text alignment and the control's own alignment keeps the value at the
        // left edge, however wide the column is.
        text.TextAlignment = TextAlignment.Left;
        text.HorizontalAlignment = HorizontalAlignment.Left;
        // ProvideValue runs once per cell build with the builder's serviceProvider. Its result is
        // cast to IValueConverter, and the cast throws InvalidCastException if it returns anything
        // else.
        text.Bind(TextBlock.ForegroundProperty, new Binding("ProfitLoss")
        {
            Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(serviceProvider)
        });
        return text;
    }
    private static Control BuildCommentCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Comment"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildSymbolNameCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("SymbolName"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildTicketCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Ticket"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildDateTimeCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        // This custom format writes year.month.day with dots and a 24-hour time to the second, so
        // every row has the same width.
        text.Bind(TextBlock.TextProperty, new Binding("DateTime") { StringFormat = "yyyy.MM.dd HH:mm:ss" });
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildTypeCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Type"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildSideCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Side"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildAmountCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        // The amount is shown with two decimals, like commission and profit.
        text.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "{0:F2}" });
        text.Classes.Add("HistoryGridCell");
        return text;
    }
    private static Control BuildOpenPriceCell(IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("OpenPrice") { StringFormat = "{0:F5}" });
        text.Classes.Add("HistoryGridCell");
        return text;
    }
}
