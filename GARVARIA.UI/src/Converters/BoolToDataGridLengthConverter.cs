using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converts a boolean to a <see cref="DataGridLength"/> for DataGrid columns.
/// Returns <see cref="StarLength"/> when value is true,
/// or <see cref="FixedLength"/> otherwise.
/// </summary>
public class BoolToDataGridLengthConverter : IValueConverter
{
    /// <summary>
    /// Star-sized width used when the bound value is <c>true</c>.
    /// Defaults to <c>*</c>.
    /// </summary>
    public DataGridLength StarLength { get; set; } = new DataGridLength(1, DataGridLengthUnitType.Star);

    /// <summary>
    /// Fixed pixel width used when the bound value is not <c>true</c>.
    /// Defaults to 80.
    /// </summary>
    public DataGridLength FixedLength { get; set; } = new DataGridLength(80, DataGridLengthUnitType.Pixel);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true gives star width; null and non-bool values give the fixed width.
        return value is true ? StarLength : FixedLength;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // DoNothing leaves the source value untouched, so a width change from column resizing is
        // never written back.
        return BindingOperations.DoNothing;
    }
}
