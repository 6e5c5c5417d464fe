/*
 * Maps a bool to a background brush for status display: true uses the StatusErrorBackground theme
 * resource and false uses StatusSuccessBackground. If there is no running application or the key
 * is missing, fixed literal brushes are used instead, and any non-bool value gives a transparent
 * brush.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter quy ra brush theo trạng thái bool.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            var app = Avalonia.Application.Current;
            if (app != null)
            {
                var key = boolValue ? "StatusErrorBackground" : "StatusSuccessBackground";
                if (app.TryGetResource(key, app.ActualThemeVariant, out var themed))
                {
                    return themed;
                }
            }

            return boolValue
                ? new SolidColorBrush(Color.Parse("#FFEBEE"))
                : new SolidColorBrush(Color.Parse("#E8F5E9"));
        }

        return new SolidColorBrush(Colors.Transparent);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only: writing a value back through this converter throws.
        throw new NotSupportedException();
    }
}
