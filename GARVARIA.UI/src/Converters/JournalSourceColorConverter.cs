/*
 * Picks a panel brush for each journal source and exposes a shared static Instance. Sources fall
 * into three groups that each share one color: the two error sources, the bar and
 * extended-trade-closed sources, and the four order events. Anything else, including input that is
 * not a JournalSource, gets gray.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter for color of journal source panel.
/// </summary>
public sealed class JournalSourceColorConverter :IValueConverter
{
    public static readonly JournalSourceColorConverter Instance = new();

    /// <summary>
    /// A new brush is built on every call; only the gray fallback reuses the built-in Brushes.Gray.
    /// A JournalSource member with no arm here stays gray.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is JournalSource source
            ? source switch
            {
                JournalSource.ApiError => new SolidColorBrush(Color.Parse("#F5A623")),
                JournalSource.ExtendedEditWindowError => new SolidColorBrush(Color.Parse("#F5A623")),
                JournalSource.Bar => new SolidColorBrush(Color.Parse("#F53F42")),
                JournalSource.ExtendedTradeClosed => new SolidColorBrush(Color.Parse("#F53F42")),
                JournalSource.OrderOpened => new SolidColorBrush(Color.Parse("#185EE0")),
                JournalSource.OrderModified => new SolidColorBrush(Color.Parse("#185EE0")),
                JournalSource.OrderClosed => new SolidColorBrush(Color.Parse("#185EE0")),
                JournalSource.OrderCancelled => new SolidColorBrush(Color.Parse("#185EE0")),
                _ => Brushes.Gray
            }
            : Brushes.Gray;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
