/*
 * Supplies reusable, static cell templates for a trade-history grid. Each template builds a new
 * control for a row object typed only as object, so every binding resolves its property name at
 * runtime. Price cells show five decimals and money cells show two. Stop-loss and take-profit
 * cells get their background and text colour from a colour converter fed four row values, and a
 * duration cell gets its text from a converter fed the open and close times.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using GARVARIA.UI.Converters;

namespace GARVARIA.UI.Views;

public partial class HistoryViews : UserControl
{
    /// <summary>
    /// Two decimals, so an amount of 1.5 shows as "1.50", with the decimal separator following the
    /// current culture.
    /// </summary>
    private static readonly FuncDataTemplate<object> AmountCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Amount") { StringFormat = "{0:F2}" },
            Classes = { "HistoryGridCell" }
        });

    /// <summary>
    /// Five decimals to suit quoted prices, so 1.2 renders as "1.20000".
    /// </summary>
    private static readonly FuncDataTemplate<object> OpenPriceCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("OpenPrice") { StringFormat = "{0:F5}" },
            Classes = { "HistoryGridCell" }
        });

    /// <summary>
    /// The background and the text use separate converter instances with different parameters
    /// ("SLBg" and "SL") but the same four inputs. A change to any of those four values recolours
    /// the cell. The converter receives the values in the listed order, so keep that order when
    /// editing.
    /// </summary>
    private static readonly FuncDataTemplate<object> StopLossCellTemplate = new((_, _) =>
        new Border
        {
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(3),
            [!Border.BackgroundProperty] = new MultiBinding { ConverterParameter = "SLBg", Converter = new CloseReasonColorConverter(), Bindings = { new Binding("ClosePrice"), new Binding("StopLoss"), new Binding("TakeProfit"), new Binding("Comment") } },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("StopLoss") { StringFormat = "{0:F5}" },
                Classes = { "HistoryGridCell" },
                [!TextBlock.ForegroundProperty] = new MultiBinding { ConverterParameter = "SL", Converter = new CloseReasonColorConverter(), Bindings = { new Binding("ClosePrice"), new Binding("StopLoss"), new Binding("TakeProfit"), new Binding("Comment") } }
            }
        });

    /// <summary>
    /// Mirrors the stop-loss cell, with the "TPBg" and "TP" parameters selecting the take-profit
    /// colours from the same inputs.
    /// </summary>
    private static readonly FuncDataTemplate<object> TakeProfitCellTemplate = new((_, _) =>
        new Border
        {
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(3),
            [!Border.BackgroundProperty] = new MultiBinding { ConverterParameter = "TPBg", Converter = new CloseReasonColorConverter(), Bindings = { new Binding("ClosePrice"), new Binding("StopLoss"), new Binding("TakeProfit"), new Binding("Comment") } },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("TakeProfit") { StringFormat = "{0:F5}" },
                Classes = { "HistoryGridCell" },
                [!TextBlock.ForegroundProperty] = new MultiBinding { ConverterParameter = "TP", Converter = new CloseReasonColorConverter(), Bindings = { new Binding("ClosePrice"), new Binding("StopLoss"), new Binding("TakeProfit"), new Binding("Comment") } }
            }
        });

    /// <summary>
    /// A custom pattern gives a dotted date followed by a 24-hour time with seconds.
    /// </summary>
    private static readonly FuncDataTemplate<object> CloseTimeCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CloseTime") { StringFormat = "yyyy.MM.dd HH:mm:ss" },
            Classes = { "HistoryGridCell" }
        });

    /// <summary>
    /// Uses five decimals so it lines up with the open price column.
    /// </summary>
    private static readonly FuncDataTemplate<object> ClosePriceCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ClosePrice") { StringFormat = "{0:F5}" },
            Classes = { "HistoryGridCell" }
        });

    /// <summary>
    /// No StringFormat is set, so the converter's result becomes the displayed text.
    /// </summary>
    private static readonly FuncDataTemplate<object> DurationCellTemplate = new((_, _) =>
        new TextBlock
        {
            Classes = { "HistoryGridCell" },
            [!TextBlock.TextProperty] = new MultiBinding
            {
                Converter = new DurationConverter(),
                Bindings =
                {
                    new Binding("OpenTime"),
                    new Binding("CloseTime")
                }
            }
        });

    /// <summary>
    /// Uses two decimals, the same money format as Amount.
    /// </summary>
    private static readonly FuncDataTemplate<object> CommissionCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Commission") { StringFormat = "{0:F2}" },
            Classes = { "HistoryGridCell" }
        });
}
