using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GARVARIA.UI.TextDisclaimer;

/// <summary>
/// End User License Agreement body text. The branded text is used first, a plain text
/// file bundled next to the executable second, and a fixed notice as the last resort.
/// </summary>
public static class BriveTraEulaText
{
    /// <summary>
    /// Paragraph separators for the blank-line-delimited body split.
    /// </summary>
    private static readonly string[] _paragraphSeparators = new[] { "\r\n\r\n", "\n\n" };

    /// <summary>
    /// Reads the bundled fallback from <c>&lt;exe-dir&gt;/eula.txt</c>, or returns null if
    /// absent or unreadable. Never throws.
    /// </summary>
    private static readonly Lazy<string?> BundledEulaLazy =
        new(() =>
        {
            // IO failures are swallowed to null so Text can still return the notice.
            try
            {
                // Same directory resolution as the risk disclosure: entry assembly location, then
                // process path, then empty.
                var exeDir = Path.GetDirectoryName(
                                 (string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location) ? null : Assembly.GetEntryAssembly()!.Location)
                             ?? Environment.ProcessPath
                             ?? string.Empty)
                             ?? string.Empty;

                // Without a directory there is no bundled EULA and the fixed notice is used
                // instead.
                if (string.IsNullOrEmpty(exeDir)) return null;

                var filePath = Path.Combine(exeDir, "eula.txt");
                // Read once and cached by the lazy value, so editing eula.txt needs a restart.
                return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            }
            catch
            {
                return null;
            }
        });

    /// <summary>
    /// Returns the branded body if it is not blank, otherwise the bundled file if it is
    /// not blank, otherwise null.
    /// </summary>
    private static string? ResolveText()
    {
        // Reads the branded EulaRiskDisclosure on every call; only the bundled file is cached.
        var branded = GARVARIA.Domain.Branding.Brand.EulaRiskDisclosure;
        if (!string.IsNullOrWhiteSpace(branded)) return branded;

        var bundled = BundledEulaLazy.Value;
        if (!string.IsNullOrWhiteSpace(bundled)) return bundled;

        // Callers never see this null; Text substitutes the unavailability notice, so Paragraphs
        // is never empty.
        return null;
    }

    /// <summary>
    /// The resolved EULA body text, or a fixed unavailability notice.
    /// </summary>
    public static string Text =>
        ResolveText() ?? "End User License Agreement is currently unavailable. Please check your internet connection and restart the application.";

    /// <summary>
    /// The body produced by <see cref="Text"/>, split into trimmed, non-empty paragraphs.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs => Split(Text);

    /// <summary>
    /// Splits on a blank line (<c>\r\n\r\n</c> or <c>\n\n</c>), trims each paragraph and
    /// drops empties.
    /// </summary>
    private static IReadOnlyList<string> Split(string text) =>
        text.Split(_paragraphSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();
}
