using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Returns false as soon as any bound flag is true, otherwise true.
/// </summary>
public sealed class SpecRowNormalVisibilityConverter : IMultiValueConverter
{
    public static readonly SpecRowNormalVisibilityConverter Instance = new();

    /// <summary>
    /// With an empty list no flag is true, so the result is true.
    /// </summary>
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        foreach (var v in values)
        {
            // Null and non-bool values do not count as set flags.
            if (v is bool and true)
                return false;
        }
        return true;
    }
}
