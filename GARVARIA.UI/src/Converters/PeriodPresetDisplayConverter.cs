/*
 * Turns a PeriodPreset into a readable label such as "Last 3 Months". Anything that is not a
 * PeriodPreset gives an empty string. Conversion is one-way, and a shared static Instance is
 * exposed for bindings.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter for displaying PeriodPreset enum values in user-friendly text format.
/// </summary>
public sealed class PeriodPresetDisplayConverter : IValueConverter
{
    public static readonly PeriodPresetDisplayConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is PeriodPreset preset ? ToDisplayText(preset) : string.Empty;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// A preset with no arm here falls back to its enum name from ToString, so a new member still
    /// shows text, but unspaced.
    /// </summary>
    private static string ToDisplayText(PeriodPreset preset) =>
        preset switch
        {
            PeriodPreset.Last3Days => "Last 3 Days",
            PeriodPreset.LastWeek => "Last Week",
            PeriodPreset.LastMonth => "Last Month",
            PeriodPreset.Last3Months => "Last 3 Months",
            PeriodPreset.Last6Months => "Last 6 Months",
            PeriodPreset.EntireHistory => "Entire History",
            PeriodPreset.None => "None",
            PeriodPreset.Today => "Today",
            _ => preset.ToString()
        };
}
