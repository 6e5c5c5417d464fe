using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// MultiValueConverter that creates an icon from SVG path data.
    /// The first value is the SVG path data string; the converter parameter sets the icon size.
    /// </summary>
    public class IconWithColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// Builds an icon from path data; any failure ends in null so the binding shows nothing.
        /// </summary>
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count < 1)
                return null;

            if (values[0] is not string iconPath || string.IsNullOrWhiteSpace(iconPath))
                return null;

            // Default icon size
            var iconSize = 20d;

            // Use parameter as icon size if provided
            if (parameter != null)
            {
                // A double passed from XAML is used as-is; anything else is parsed as text.
                if (parameter is double doubleSize)
                {
                    iconSize = doubleSize;
                }
                else if (double.TryParse(parameter.ToString(), out var parsedSize))
                {
                    iconSize = parsedSize;
                }
            }

            try
            {
                // Create icon using the SVG path data string
                return SvgIconProvider.CreateIcon(iconPath, iconSize);
            }
            catch (Exception)
            {
                // Any error from icon creation is swallowed so one bad icon does not break the
                // view.
                return null;
            }
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
