namespace GARVARIA.UI.Services;

public static partial class MarketWatchPriceLookup
{
    /// <summary>
    /// A symbol name in the form used for matching: upper case, "/" dropped, a broker suffix after
    /// ".", "#", "_" or "-" cut, only letters and digits kept. Examples: "eurusd", "EURUSD.m" and
    /// "EURUSD#" give "EURUSD", "XAU/USD" gives "XAUUSD".
    /// </summary>
    public static string Normalize(string? symbolName)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
            return string.Empty;

        var name = symbolName.Trim().Replace("/", "");
        int cut = name.IndexOfAny(new[] { '.', '#', '_', '-' });
        if (cut > 0)
            name = name.Substring(0, cut);

        return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }
}
