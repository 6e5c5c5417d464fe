/*
 * Builds the cell controls for a history grid in code, each bound by property name to whatever row
 * object becomes its DataContext, so no row is needed when a cell is created. Most builders return
 * a TextBlock from CreateTextCell, which carries an optional format string and the shared cell
 * style class. The profit/loss cell adds a converter-driven text colour. The stop-loss cell wraps
 * its text in a rounded Border whose background and text colour both come from one four-value
 * multi-binding.
 */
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
  private static class HistoryCellTemplates
  {
    /// <summary>
    /// Added to every text cell so styles can target grid cells by this class.
    /// </summary>
    private const string CellClass = "HistoryGridCell";

    public static Control BuildInterestCell()
    {
      return CreateTextCell("Interest", "{0:F2}");
    }

    /// <summary>
    /// Uses the same Interest path and format as BuildInterestCell, so both columns show identical
    /// text.
    /// </summary>
    public static Control BuildSecondInterestCell()
    {
      return CreateTextCell("Interest", "{0:F2}");
    }

    public static Control BuildProfitLossCell()
    {
      var textBlock = CreateTextCell("ProfitLoss", "{0:F2}");
      textBlock.TextAlignment = TextAlignment.Left;
      textBlock.HorizontalAlignment = HorizontalAlignment.Left;
      // ProvideValue is called with a null service provider, so this works only if the converter's
      // ProvideValue ignores the provider.
      var foreground = new Binding("ProfitLoss")
      {
        Converter = (IValueConverter)new ProfitColorConverter().ProvideValue(null!)
      };
      textBlock.Bind(TextBlock.ForegroundProperty, foreground);
      return textBlock;
    }

    public static Control BuildCommentCell()
    {
      return CreateTextCell("Comment", null);
    }

    public static Control BuildSymbolNameCell()
    {
      return CreateTextCell("SymbolName", null);
    }

    public static Control BuildTicketCell()
    {
      return CreateTextCell("Ticket", null);
    }

    public static Control BuildDateTimeCell()
    {
      return CreateTextCell("DateTime", "yyyy.MM.dd HH:mm:ss");
    }

    public static Control BuildTypeCell()
    {
      return CreateTextCell("Type", null);
    }

    public static Control BuildSideCell()
    {
      return CreateTextCell("Side", null);
    }

    public static Control BuildAmountCell()
    {
      return CreateTextCell("Amount", "{0:F2}");
    }

    public static Control BuildOpenPriceCell()
    {
      // F5 rounds to five decimals, so 1.2345678 shows as "1.23457".
      return CreateTextCell("OpenPrice", "{0:F5}");
    }

    public static Control BuildStopLossCell()
    {
      var border = new Border
      {
        Padding = new Thickness(0, 0, 0, 0),
        CornerRadius = new CornerRadius(3, 3, 3, 3)
      };
      // Zero padding lets the coloured background fit tightly around the text.
      border.Bind(Border.BackgroundProperty, CreateCloseReasonBinding("SLBg"));

      var textBlock = CreateTextCell("StopLoss", "{0:F5}");
      textBlock.Bind(TextBlock.ForegroundProperty, CreateCloseReasonBinding("SL"));
      border.Child = textBlock;
      return border;
    }

    private static TextBlock CreateTextCell(string path, string? stringFormat)
    {
      var textBlock = new TextBlock();
      var binding = new Binding(path);
      // With no format, the bound value's default text conversion is shown.
      if (stringFormat != null)
        binding.StringFormat = stringFormat;
      textBlock.Bind(TextBlock.TextProperty, binding);
      textBlock.Classes.Add(CellClass);
      return textBlock;
    }

    /// <summary>
    /// All four of ClosePrice, StopLoss, TakeProfit and Comment feed the converter, so a change to
    /// any of them recolours the stop-loss cell; the parameter picks background ("SLBg") or text
    /// ("SL") colour.
    /// </summary>
    private static MultiBinding CreateCloseReasonBinding(string parameter)
    {
      return new MultiBinding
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
    }
  }
}
