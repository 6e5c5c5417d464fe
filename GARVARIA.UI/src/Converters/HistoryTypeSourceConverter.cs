/*
 * Labels a history entry's type. Pending limit and stop kinds read "Order", while new, close, SLTP
 * and partial-close entries read "Deal". Any other enum value, or input that is not an
 * EnHistoryType, yields an empty string; ConvertBack is unsupported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BriveTra.Core.Enums;

namespace GARVARIA.UI.Converters
{
    /// <summary>
    /// Convert <see cref="EnHistoryType"/> to an "Order" or "Deal" label based on the history kind.
    /// </summary>
    public sealed class HistoryTypeSourceConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not EnHistoryType historyType)
                return string.Empty;

            // Enum values without an arm here, including any added later, fall through to the
            // empty label.
            return historyType switch
            {
                EnHistoryType.BuyLimit or EnHistoryType.SellLimit or EnHistoryType.BuyStop or EnHistoryType.SellStop => "Order",
                EnHistoryType.New or EnHistoryType.Close or EnHistoryType.SLTP or EnHistoryType.PartialClose => "Deal",
                _ => string.Empty
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
