/*
 * Chooses the glyph shown for a journal source, and exposes a shared static Instance. The two
 * error sources get a warning sign. The six explicit circle arms return the same text as the
 * default arm, so only those two error cases change the result. Input that is not a JournalSource
 * also gets the circle.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GARVARIA.Domain.Journal;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converter for icon of journal source panel.
/// </summary>
public sealed class JournalSourceIconConverter : IValueConverter
{
    public static readonly JournalSourceIconConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is JournalSource source
            ? source switch
            {
                JournalSource.ApiError => "⚠",
                JournalSource.ExtendedEditWindowError => "⚠",
                JournalSource.Bar => "●",
                JournalSource.ExtendedTradeClosed => "●",
                JournalSource.OrderOpened => "●",
                JournalSource.OrderModified => "●",
                JournalSource.OrderClosed => "●",
                JournalSource.OrderCancelled => "●",
                _ => "●"
            }
            : "●";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
