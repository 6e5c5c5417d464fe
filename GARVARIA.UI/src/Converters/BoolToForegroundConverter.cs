/*
 * Picks a foreground brush from a bool, trying a named theme resource first and falling back to a
 * hex colour string. Convert chooses TrueResourceKey or FalseResourceKey and asks TryGetBrush to
 * resolve it for the current theme. It parses TrueColor or FalseColor only when no key is set or
 * nothing usable is found. Because it derives from MarkupExtension and ProvideValue returns the
 * instance itself, XAML can create and configure it inline.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter convert bool values to foreground colors
/// </summary>
public class BoolToForegroundConverter : Avalonia.Markup.Xaml.MarkupExtension, IValueConverter
{
    /// <summary>
    /// Color for true value
    /// </summary>
    public string TrueColor { get; set; } = "#185EE0";  // Blue

    /// <summary>
    /// Color for false value  
    /// </summary>
    public string FalseColor { get; set; } = "#444C56";  // Gray
    /// <summary>
    /// Optional theme resource for true (e.g. BullishAccentBrush)
    /// </summary>
    public string? TrueResourceKey { get; set; }

    /// <summary>
    /// Optional theme resource for false
    /// </summary>
    public string? FalseResourceKey { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            var key = boolValue ? TrueResourceKey : FalseResourceKey;
            if (!string.IsNullOrWhiteSpace(key) && TryGetBrush(key, out var themedBrush))
            {
                return themedBrush;
            }

            // Color.Parse throws on text it cannot read, so TrueColor and FalseColor must hold
            // valid colour strings.
            return new SolidColorBrush(Color.Parse(boolValue ? TrueColor : FalseColor));
        }
        // Null or any non-bool value is treated as false: first the false resource, then
        // FalseColor.
        if (!string.IsNullOrWhiteSpace(FalseResourceKey) &&
            TryGetBrush(FalseResourceKey, out var fallbackBrush))
        {
            return fallbackBrush;
        }

        return new SolidColorBrush(Color.Parse(FalseColor));
    }

    private static bool TryGetBrush(string resourceKey, out IBrush brush)
    {
        var app = Avalonia.Application.Current;
        var theme = app?.ActualThemeVariant ?? ThemeVariant.Default;
        // A found resource counts only if it is a brush or a Color, and a Color is wrapped in a
        // new solid brush. Anything else falls through to the failure result.
        if (app != null && app.TryGetResource(resourceKey, theme, out var resource))
        {
            if (resource is IBrush themedBrush)
            {
                brush = themedBrush;
                return true;
            }

            if (resource is Color color)
            {
                brush = new SolidColorBrush(color);
                return true;
            }
        }

        brush = new SolidColorBrush(Colors.Transparent);
        return false;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
