/*
 * Builds the cell controls for a trade history grid in code rather than XAML. Each static template
 * calls a factory that creates a TextBlock bound by path to a property of the row's data context,
 * and adds the HistoryGridCell style class. Stop-loss and take-profit cells are wrapped in a
 * rounded Border, and both the border background and the text colour come from one multibinding
 * over the row's close price, levels and comment. The profit/loss text colour is derived from its
 * own value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    /// <summary>
    /// The template ignores both of its arguments, so each call builds fresh controls whose
    /// bindings resolve against the inherited row data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> OpenPriceCellTemplate =
        new((_, _) => CreateOpenPriceCell());

    private static readonly FuncDataTemplate<object> StopLossCellTemplate =
        new((_, _) => CreateCloseLevelCell("StopLoss", "SL"));

    private static readonly FuncDataTemplate<object> TakeProfitCellTemplate =
        new((_, _) => CreateCloseLevelCell("TakeProfit", "TP"));

    private static readonly FuncDataTemplate<object> ProfitLossCellTemplate =
        new((_, _) => CreateProfitLossCell());

    private static readonly FuncDataTemplate<object> CommentCellTemplate =
        new((_, _) => CreateCommentCell());

    private static Control CreateOpenPriceCell()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("OpenPrice") { StringFormat = "{0:F5}" });
        text.Classes.Add("HistoryGridCell");
        return text;
    }

    /// <summary>
    /// A new MultiBinding and converter are built on each call, and the four values reach
    /// CloseReasonColorConverter in this order, with the parameter selecting the colour wanted.
    /// </summary>
    private static MultiBinding CreateCloseReasonBinding(string parameter) =>
        new()
        {
            ConverterParameter = parameter,
            Converter = new CloseReasonColorConverter(),
            Bindings =
            {
                new Binding("ClosePrice"),
                new Binding("StopLoss"),
                new Binding("TakeProfit"),
                new Binding("Comment")
            }
        };

    private static Control CreateCloseLevelCell(string pricePath, string reason)
    {
        var border = new Border
        {
            Padding = new Thickness(0, 0, 0, 0),
            CornerRadius = new CornerRadius(3, 3, 3, 3)
        };
        // Appending "Bg" asks the converter for the background, so "SL" becomes "SLBg", while the
        // text foreground below uses the bare reason.
        border.Bind(Border.BackgroundProperty, CreateCloseReasonBinding(reason + "Bg"));

        var text = new TextBlock();
        border.Child = text;
        // F5 shows five decimals, so 1.2345 displays as "1.23450".
        text.Bind(TextBlock.TextProperty, new Binding(pricePath) { StringFormat = "{0:F5}" });
        text.Classes.Add("HistoryGridCell");
        text.Bind(TextBlock.ForegroundProperty, CreateCloseReasonBinding(reason));
        return border;
    }

    private static Control CreateProfitLossCell()
    {
        var text = new TextBlock();
        // F2 displays -12.5 as "-12.50".
        text.Bind(TextBlock.TextProperty, new Binding("ProfitLoss") { StringFormat = "{0:F2}" });
        text.Classes.Add("HistoryGridCell");
        text.TextAlignment = TextAlignment.Left;
        text.HorizontalAlignment = HorizontalAlignment.Left;
        text.Bind(TextBlock.ForegroundProperty, new Binding("ProfitLoss")
        {
            Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(null!)
        });
        return text;
    }

    private static Control CreateCommentCell()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Comment"));
        text.Classes.Add("HistoryGridCell");
        return text;
    }
}
