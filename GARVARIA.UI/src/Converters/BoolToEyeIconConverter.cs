using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Convert bool (IsPasswordHidden) to eye icon path.
    /// true -> closed eye (password hidden)
    /// false -> open eye (password visible)
    /// </summary>
    public class BoolToEyeIconConverter : IValueConverter
    {
        // Open eye path (show password)
        private const string EyeOpen = "M12 5C7 5 3 9 3 12s4 7 9 7 9-4 9-7-4-7-9-7zm0 12a5 5 0 1 1 0-10 5 5 0 0 1 0 10zm0-8a3 3 0 1 0 0 6 3 3 0 0 0 0-6z";

        // Closed eye path (hide password) - with X mark
        private const string EyeClosed = "M3 3L21 21M9.9 5.2C10.6 5.1 11.3 5 12 5c5 0 9 4 9 7 0 1.3-.6 2.7-1.6 4M6.2 6.2C4.2 7.6 3 9.8 3 12c0 3 4 7 9 7 1.2 0 2.3-.2 3.3-.6M10 10a3 3 0 0 0 4 4";

        /// <summary>
        /// Returns a path data string, not a geometry; the binding target is expected to parse it.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isHidden)
            {
                // If password is hidden, show closed eye (to allow showing)
                // If password is visible, show open eye (to allow hiding)
                return isHidden ? EyeClosed : EyeOpen;
            }
            // Null or non-bool input shows the open eye, the same as a visible password.
            return EyeOpen;
        }

        /// <summary>
        /// One-way only; the icon never writes back to the hidden flag.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
