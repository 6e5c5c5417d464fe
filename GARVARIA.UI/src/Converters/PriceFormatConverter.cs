using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Data;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Formats a raw double using the instrument's digit count.
/// </summary>
public class PriceFormatConverter : IMultiValueConverter
{
    public static readonly PriceFormatConverter Instance = new();

    /// <summary>
    /// Values: [0] = price (double), [1] = digits (int).
    /// Returns "1.23456" style string or "--" when price is not yet set.
    /// </summary>
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values are [0] price (double or invariant-culture string) and [1] digit count (int,
        // default 5).
        if (values == null || values.Count < 2)
            return "--";

        double price = 0;
        int digits = 5;

        if (values[0] is double d)
            price = d;
        else if (values[0] is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
            price = p;

        if (values[1] is int i)
            digits = i;

        // Zero and negative prices count as unset, so a genuine zero price also shows "--".
        if (price <= 0)
            return "--";

        // The F format uses the current thread culture, so the decimal separator may be a comma.
        return price.ToString($"F{digits}");
    }
}
