using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Row background for the Account grid:
///   Padding row                        → transparent
///   Hovered or alternating             → SpecRowBgBrush
///   Not selected                       → SpecRowBgBrush
///   Otherwise                          → SpecRowAltBgBrush (very light gray fallback)
/// Bind signals: IsEmptyRow, IsHovered, IsAlternating, SpecRow.IsSelected.
/// </summary>
public sealed class SpecRowBackgroundConverter : IMultiValueConverter
{
    public static readonly SpecRowBackgroundConverter Instance = new();

    /// <summary>
    /// Missing entries, and entries that are not bool, count as false.
    /// </summary>
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // parameter is unused; the list is:
        //   0: IsEmptyRow   (padding rows → transparent)
        //   1: IsHovered
        //   2: IsAlternating
        //   3: SpecRow.IsSelected
        var isEmpty = values.Count > 0 && values[0] is bool b0 && b0;
        var hovered = values.Count > 1 && values[1] is bool b1 && b1;
        var alt = values.Count > 2 && values[2] is bool b2 && b2;
        var selected = values.Count > 3 && values[3] is bool b3 && b3;

        // Padding rows are checked first, so they stay transparent even when hovered or selected.
        if (isEmpty)
            return Brushes.Transparent;

        // Hovered and alternating rows share the plain brush, so only a selected row that is
        // neither gets the alt brush.
        if (hovered || alt)
            return GetBrush("SpecRowBgBrush", Brushes.White);

        if (!selected)
            return GetBrush("SpecRowBgBrush", Brushes.White);

        // The fallback is a very light gray, F2F4F6, used when the theme has no SpecRowAltBgBrush.
        return GetBrush("SpecRowAltBgBrush", new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xF2, 0xF4, 0xF6)));
    }

    private static IBrush GetBrush(string key, IBrush fallback)
    {
        var app = Avalonia.Application.Current;
        // With no running application, both lookups are skipped and the fallback is returned.
        var variant = app?.ActualThemeVariant ?? Avalonia.Styling.ThemeVariant.Default;
        // Prefer the live theme variant so a runtime theme switch is picked up
        // by the next converter evaluation, then fall back to the application
        // resource dictionary.
        if (app?.TryGetResource(key, variant, out var app0) == true
            && app0 is IBrush b0) return b0;
        // The second lookup reads only the application's own resource dictionary.
        if (app?.Resources.TryGetResource(key, variant, out var app1) == true
            && app1 is IBrush b1) return b1;
        return fallback;
    }
}
