/*
 * Builds the cell controls for the history grid. Each cell is a TextBlock bound by path to a
 * property of the row's data context and given the shared cell style class. Stop-loss and
 * take-profit cells wrap that text in a rounded Border. Their text colour and border background
 * both come from a CloseReasonColorConverter multi-binding over the row's close price, stop loss,
 * take profit and comment, with the parameter naming the level.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using GARVARIA.UI.Converters;
using Uniprime.UI.Bridge.Brokers;
using BriveTra.Client;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    private const string CellClass = "HistoryGridCell";
    private const string PriceFormat = "{0:F5}";
    private const string DateTimeFormat = "yyyy.MM.dd HH:mm:ss";

    /// <summary>
    /// Each call returns a new MultiBinding. The converter receives the four values in the order
    /// they are added below: close price, stop loss, take profit, comment.
    /// </summary>
    private static MultiBinding CreateCloseReasonBinding(string parameter)
    {
        var binding = new MultiBinding
        {
            ConverterParameter = parameter,
            Converter = new CloseReasonColorConverter()
        };
        binding.Bindings.Add(new Binding("ClosePrice"));
        binding.Bindings.Add(new Binding("StopLoss"));
        binding.Bindings.Add(new Binding("TakeProfit"));
        binding.Bindings.Add(new Binding("Comment"));
        return binding;
    }

    private static Control CreateLevelCell(string path, string reason)
    {
        var border = new Border
        {
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(3)
        };
        // Reason "SL" becomes parameter "SLBg", so the converter can tell this background request
        // from the foreground request made with the bare reason below.
        border.Bind(Border.BackgroundProperty, CreateCloseReasonBinding(reason + "Bg"));

        var text = new TextBlock();
        border.Child = text;
        // PriceFormat shows five decimals, so a value of 1.2345 displays as 1.23450.
        text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = PriceFormat });
        text.Classes.Add(CellClass);
        text.Bind(TextBlock.ForegroundProperty, CreateCloseReasonBinding(reason));
        return border;
    }

    private static Control CreateTextCell(string path, string? format = null)
    {
        var text = new TextBlock();
        var binding = new Binding(path);
        // Without a format, the bound value is shown by its default string conversion.
        if (format != null)
            binding.StringFormat = format;
        text.Bind(TextBlock.TextProperty, binding);
        text.Classes.Add(CellClass);
        return text;
    }

    private static Control CreateStopLossCell() => CreateLevelCell("StopLoss", "SL");

    private static Control CreateTakeProfitCell() => CreateLevelCell("TakeProfit", "TP");

    private static Control CreateStatusCell() => CreateTextCell("Status");

    private static Control CreateCommentCell() => CreateTextCell("Comment");

    private static Control CreateSymbolCell() => CreateTextCell("SymbolName");

    private static Control CreateTicketCell() => CreateTextCell("Ticket");

    /// <summary>
    /// Displays year.month.day with 24-hour time to the second.
    /// </summary>
    private static Control CreateDateTimeCell() => CreateTextCell("DateTime", DateTimeFormat);

    private static Control CreateTypeCell() => CreateTextCell("Type");

    private static Control CreateSideCell() => CreateTextCell("Side");
}
