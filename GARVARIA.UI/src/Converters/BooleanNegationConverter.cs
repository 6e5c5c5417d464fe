/*
 * Inverts a bool in both directions, so it works in two-way bindings. Any value that is not a
 * bool, including null, becomes false either way. The static Instance lets one shared object be
 * reused.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter that negates boolean values
/// </summary>
public sealed class BooleanNegationConverter : IValueConverter
{
    public static readonly BooleanNegationConverter Instance = new BooleanNegationConverter();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }
}
