/*
 * Maps a bool to a text brush. True looks up the "StatusErrorText" resource and false looks up
 * "StatusSuccessText", both for the current application's active theme variant. Fixed fallback
 * colors are used when no application or resource is found, and non-bool input gets black.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters
{
    public class BoolToTextColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                var app = Avalonia.Application.Current;
                // Without a current application the resource lookup is skipped, and the hard-coded
                // brushes below are returned.
                if (app is not null)
                {
                    var key = boolValue ? "StatusErrorText" : "StatusSuccessText";
                    if (app.TryGetResource(key, app.ActualThemeVariant, out var resource))
                        return resource!;
                }
                return boolValue
                    ? new SolidColorBrush(Color.Parse("#D32F2F")) // Темно-красный
                    : new SolidColorBrush(Color.Parse("#388E3C")); // Темно-зеленый
            }
            return new SolidColorBrush(Colors.Black);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
