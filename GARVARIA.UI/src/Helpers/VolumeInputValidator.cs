using System.Text.RegularExpressions;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Volume input fields: ASCII digits, decimal separators (. or ,) only — no letters or symbols.
/// </summary>
public static partial class VolumeInputValidator
{
    /// <summary>
    /// \d also matches non-ASCII Unicode digits, unlike IsInvalidChar, which allows only ASCII 0-9.
    /// </summary>
    [GeneratedRegex(@"[^\d.,]", RegexOptions.Compiled)]
    private static partial Regex InvalidVolumeCharsRegex();

    public static string? GetWarningIfInvalid(string? text)
    {
        // Empty or whitespace-only text gives no warning.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return InvalidVolumeCharsRegex().IsMatch(text)
            ? "Invalid volume — use digits only (e.g. 0.01)"
            : null;
    }

    public static bool IsInvalidChar(char c)
        => c is not (>= '0' and <= '9' or '.' or ',');
}
