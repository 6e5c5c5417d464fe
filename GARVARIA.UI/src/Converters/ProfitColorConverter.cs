/*
 * Turns a bound number into a foreground brush by its sign. Positive and negative values first
 * look up a theme brush by key through TryGetThemeBrush, and only parse the hex color properties
 * when none is found. Zero always parses ZeroColor, with no theme lookup. ProvideValue returns the
 * instance itself, so the converter can be written inline in XAML with its properties set there.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Maps a numeric value to a foreground color — green when positive, red when
/// negative, and a muted gray when exactly zero. Theme brushes are preferred
/// for positive and negative values when the application defines them.
/// </summary>
public class ProfitColorConverter : MarkupExtension, IValueConverter
{
    public string PositiveColor { get; set; } = "#5BBA59";
    public string NegativeColor { get; set; } = "#E3282B";
    public string ZeroColor { get; set; } = "#7A828C";
    public string PositiveResourceKey { get; set; } = "ChartGreenBrush";
    public string NegativeResourceKey { get; set; } = "ChartRedBrush";

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Known numeric types are widened to double and null becomes 0. Any other object is parsed
        // from its ToString with the invariant culture, so the text "-3.5" gives the negative
        // brush, while unparseable text counts as zero.
        double d;
        switch (value)
        {
            case double v: d = v; break;
            case float v: d = v; break;
            case decimal v: d = (double)v; break;
            case int v: d = v; break;
            case long v: d = v; break;
            case null: d = 0.0; break;
            default:
                if (!double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    d = 0.0;
                break;
        }

        if (d > 0) return TryGetThemeBrush(PositiveResourceKey) ?? new SolidColorBrush(Avalonia.Media.Color.Parse(PositiveColor));
        if (d < 0) return TryGetThemeBrush(NegativeResourceKey) ?? new SolidColorBrush(Avalonia.Media.Color.Parse(NegativeColor));
        // NaN compares false both ways, so it also gets the zero color.
        return new SolidColorBrush(Avalonia.Media.Color.Parse(ZeroColor));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();

    /// <summary>
    /// Returns null when there is no running application, when the key is not found for the current
    /// theme variant, when the resource is not an IBrush, or when the lookup throws; the caller
    /// then uses the hex fallback.
    /// </summary>
    private static IBrush? TryGetThemeBrush(string key)
    {
        try
        {
            var app = Avalonia.Application.Current;
            if (app is null) return null;
            if (app.Resources.TryGetResource(key, app.ActualThemeVariant, out var res))
                return res as IBrush;
        }
        catch { }
        return null;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
