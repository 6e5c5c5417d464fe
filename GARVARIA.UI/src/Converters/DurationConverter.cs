using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// MultiValueConverter that computes duration (OpenTime..CloseTime)
    /// and returns a human readable duration: HH:mm:ss or DDd HH:mm:ss
    /// </summary>
    public class DurationConverter : MarkupExtension, IMultiValueConverter
    {
        /// <summary>
        /// Fewer than two values or a non-DateTime in either slot gives an empty string rather than
        /// an error.
        /// </summary>
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values == null || values.Count < 2)
                return string.Empty;

            // values[0] = OpenTime, values[1] = CloseTime
            DateTime open;
            DateTime close;

            var obj = values[0];
            if (obj is DateTime dtOpen) open = dtOpen;
            else return string.Empty;

            obj = values[1];
            if (obj is DateTime dtClose) close = dtClose;
            else return string.Empty;

            var diff = close - open;
            // A close before the open is clamped to zero so the text never shows a minus sign.
            if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;

            if (diff.TotalDays >= 1)
            {
                // Example: 1 day 2 h 3 min 4 s gives "1d 02:03:04"; days are not zero-padded.
                return $"{(int)diff.TotalDays}d {diff.Hours:D2}:{diff.Minutes:D2}:{diff.Seconds:D2}";
            }

            // Total hours are used, so anything under a day shows as e.g. "05:07:09".
            return $"{(int)diff.TotalHours:D2}:{diff.Minutes:D2}:{diff.Seconds:D2}";
        }

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning itself lets XAML use the converter inline without declaring a resource.
            return this; // allow using in XAML markup extension form
        }
    }
}
