/*
 * Produces a row-count label for a bound value. A null value, an empty sequence or anything that
 * is not enumerable gives the text "null". An ICollection reports its Count without iteration,
 * while any other sequence is counted by enumerating it.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

public class RowsCountToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return "null";
        if (value is System.Collections.ICollection coll)
            return coll.Count == 0 ? "null" : coll.Count.ToString();
        if (value is System.Collections.IEnumerable enumerable)
        {
            var count = 0;
            foreach (var _ in enumerable)
            {
                count++;
                if (count > 0 && count == int.MaxValue)
                    break; // Safety for infinite enumerables
            }
            return count == 0 ? "null" : count.ToString();
        }
        return "null";
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
