/*
 * Adapts a delegate into a one-way IValueConverter. Convert casts the bound value to TIn and
 * passes it, with the converter parameter, to the delegate; ConvertBack always throws.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

public class FuncValueConverter<TIn, TOut> : IValueConverter
{
    private readonly Func<TIn?, object?, TOut> _convert;

    public FuncValueConverter(Func<TIn?, object?, TOut> convert)
    {
        _convert = convert;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The cast throws when the bound value is of another type.
        return _convert((TIn?)value, parameter);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
