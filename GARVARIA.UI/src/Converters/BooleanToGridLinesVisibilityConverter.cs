/*
 * Turns a bool into DataGrid grid-line visibility: only a true bool gives All, while false, null
 * or any other type gives None.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Toggles DataGrid line visibility: all grid lines when true, none otherwise.
/// </summary>
public sealed class BooleanToGridLinesVisibilityConverter : IValueConverter
{
    public static readonly BooleanToGridLinesVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var wide = value is bool b && b;
        return wide
            ? DataGridGridLinesVisibility.All
            : DataGridGridLinesVisibility.None;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
