using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// A number or numeric text as a double (as decimal where the target property is decimal, e.g.
/// NumericUpDown.Minimum). No value gives UnsetValue, so the binding's fallback applies.
/// </summary>
public sealed class ObjectToDoubleConverter : IValueConverter
{
    public static readonly ObjectToDoubleConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || value is string s && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return AvaloniaProperty.UnsetValue;
        var number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return targetType == typeof(decimal) || targetType == typeof(decimal?) ? (decimal)number : number;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
