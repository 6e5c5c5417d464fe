using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GARVARIA.UI.Converters;

/// <summary>
/// MT5-style price splitting: splits a price into three parts.
/// Prefix: leading characters before the tick group (e.g., "1.09" in "1.09702")
/// Suffix: the two-digit tick group (e.g., "70" in "1.09702")
/// Pip: the last digit for 5+ digit prices (e.g., "2" in "1.09702")
/// </summary>
public class TradingPriceConverter : IMultiValueConverter
{
    /// <summary>
    /// Each instance returns one part, so one price is bound three times, once per instance.
    /// </summary>
    public enum PricePart { Prefix, Suffix, Pip }

    private readonly PricePart _part;

    public static readonly TradingPriceConverter PrefixInstance = new(PricePart.Prefix);
    public static readonly TradingPriceConverter SuffixInstance = new(PricePart.Suffix);
    public static readonly TradingPriceConverter PipInstance = new(PricePart.Pip);

    private TradingPriceConverter(PricePart part) { _part = part; }

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values are [0] price (double or invariant-culture string) and [1] digit count (int); a
        // missing digit count defaults to 5.
        if (values == null || values.Count < 2) return "";

        double price = 0;
        int digits = 5;

        if (values[0] is double d) price = d;
        else if (values[0] is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) price = p;
        if (values[1] is int i) digits = i;

        // Zero, negative and unparsable prices show "--" only in the suffix slot, so a quote
        // without a price shows a single placeholder.
        if (price <= 0) return _part == PricePart.Suffix ? "--" : "";
        var (prefix, suffix, pip) = SplitPrice(price, digits);
        return _part switch
        {
            PricePart.Prefix => prefix,
            PricePart.Suffix => suffix,
            PricePart.Pip => pip,
            _ => ""
        };
    }

    /// <summary>
    /// Split price in MT5 style: {first digits} {tick group} {pip}.
    /// Tick group (2-digit "Suffix") = the digits that actually change
    /// tick to tick.
    /// </summary>
    private static (string Prefix, string Suffix, string Pip) SplitPrice(double price, int digits)
    {
        // Zero or negative digits give a whole-number prefix with no tick group.
        if (digits <= 0)
            return (price.ToString("F0"), "", "");

        string formatted = price.ToString($"F{digits}");

        // With 1-2 digits the whole price becomes the tick group, e.g. 1.5 at 2 digits gives
        // "1.50".
        if (digits <= 2)
            return ("", formatted, "");

        // Any price formatted with three or more digits has at least five characters, so this
        // guard always passes; the final return is only reached through it.
        if (formatted.Length >= 3)
        {
            if (digits >= 5)
            {
                // 5+ digits: [all but last 3][tick group][pip]
                // Example: 1.09702 → prefix "1.09", tick group "70", pip "2"
                var (prefix5, tickGroup5, pip5) = (
                    formatted[..(formatted.Length - 3)],
                    formatted[(formatted.Length - 3)..^1],
                    formatted[^1..]);
                return (prefix5, tickGroup5, pip5);
            }
            // With 3 digits the tick group is the last two decimals; with 4 it is the 3rd and 4th,
            // e.g. 1.2345 gives "1.23" and "45".
            if (digits >= 3)
            {
                // 3-4 digits: [all but last 2][tick group], no pip
                // Example: 153.170 → prefix "153.1", tick group "70"
                var (prefix3, tickGroup3, pip3) = (
                    formatted[..(formatted.Length - 2)],
                    formatted[(formatted.Length - 2)..],
                    "");
                return (prefix3, tickGroup3, pip3);
            }
        }

        return (formatted, "", "");
    }
}
