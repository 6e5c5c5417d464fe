using System;
using System.Globalization;
using Avalonia.Data.Converters;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.UI.Converters;

/// <summary>
/// True when an input's type is of the editor kind named by the parameter ("Integer", "Decimal",
/// "Boolean", "Enum", "PriceSource"), so that one editor per row is shown.
/// </summary>
public sealed class IndicatorInputTypeConverter : IValueConverter
{
    public static readonly IndicatorInputTypeConverter Instance = new();

    /// <summary>The editor kind of an input type.</summary>
    public static string KindOf(IndicatorInputType type) => type switch
    {
        IndicatorInputType.Integer => "Integer",
        IndicatorInputType.Double or IndicatorInputType.Number or IndicatorInputType.Float or IndicatorInputType.Decimal => "Decimal",
        IndicatorInputType.Boolean => "Boolean",
        IndicatorInputType.Enum or IndicatorInputType.MultipleChoice or IndicatorInputType.Color => "Enum",
        IndicatorInputType.Source => "PriceSource",
        _ => type.ToString()
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IndicatorInputType type && KindOf(type) == parameter?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
