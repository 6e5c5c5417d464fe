/*
 * Static converters and option lists shared by bindings. The converters wrap FuncValueConverter,
 * so they convert one way only. The equality pair compares ToString text, which lets an enum value
 * match a plain string parameter such as "Buy".
 */
using System.Collections.Generic;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

public static class EnumConverters
{
    public static readonly IValueConverter EqualTo =
        new FuncValueConverter<object?, bool>((value, parameter) =>
            value != null && parameter != null && value.ToString() == parameter.ToString());

    /// <summary>
    /// This is the exact negation of EqualTo, so a null value or a null parameter gives true.
    /// </summary>
    public static readonly IValueConverter NotEqualTo =
        new FuncValueConverter<object?, bool>((value, parameter) =>
            value == null || parameter == null || value.ToString() != parameter.ToString());

    public static readonly List<string> ColorOptions = new()
    {
        "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"
    };

    public static readonly List<string> LineStyleOptions = new()
    {
        "Solid", "Dotted", "Dashed", "DashDot"
    };

    // Преобразует значение enum PascalCase -> Spaced (PendingBuyLimitOrder -> Pending Buy Limit Order)
    public static readonly IValueConverter EnumToSpacedText =
        new FuncValueConverter<object?, string>((value, _) =>
        {
            if (value is null) return string.Empty;
            var str = value.ToString() ?? string.Empty;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                // Every capital letter after the first character gets a space before it, so
                // consecutive capitals split letter by letter: "SLTP" becomes "S L T P".
                if (i > 0 && char.IsUpper(str[i]))
                    sb.Append(' ');
                sb.Append(str[i]);
            }
            return sb.ToString();
        });

    // Convert bool to button text: true -> "Modify", false -> "Close"
    public static readonly IValueConverter BoolToCloseModifyText =
        new FuncValueConverter<bool, string>((value, _) => value ? "Modify" : "Close");
}
