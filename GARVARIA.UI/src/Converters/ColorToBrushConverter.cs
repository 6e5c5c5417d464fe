using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Turns a colour (a Color or text such as "#FF3366" or "Red") into a solid brush; an empty or
/// unreadable value leaves the target on its default.
/// </summary>
public sealed class ColorToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        Color color => new SolidColorBrush(color),
        string text when Color.TryParse(text, out var parsed) => new SolidColorBrush(parsed),
        _ => AvaloniaProperty.UnsetValue
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
