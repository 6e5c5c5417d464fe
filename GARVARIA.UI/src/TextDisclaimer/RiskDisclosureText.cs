using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GARVARIA.UI.TextDisclaimer;

/// <summary>
/// Risk Disclosure body text. The branded text is used first; a plain text file
/// bundled next to the executable is the offline fallback.
/// </summary>
public static class RiskDisclosureText
{
    /// <summary>
    /// Paragraph separators used to split the resolved body. Splits on a blank line
    /// (<c>\r\n\r\n</c> or <c>\n\n</c>) only.
    /// </summary>
    private static readonly string[] _paragraphSeparators = new[] { "\r\n\r\n", "\n\n" };

    /// <summary>
    /// Reads the bundled Risk Disclosure fallback file from
    /// <c>&lt;exe-dir&gt;/risk-disclosure.txt</c>, or returns null if the file is absent
    /// or unreadable. Never throws.
    /// </summary>
    private static readonly Lazy<string?> BundledRiskLazy =
        new(() =>
        {
            // Any IO or security exception becomes null so a missing fallback never breaks the
            // disclosure screen.
            try
            {
                // The entry assembly location comes first, then the process path; with neither,
                // the empty string makes GetDirectoryName return null, which is also mapped to
                // empty.
                var location = Assembly.GetEntryAssembly()?.Location;
                var exeDir = Path.GetDirectoryName(
                                 (string.IsNullOrEmpty(location) ? null : location)
                             ?? Environment.ProcessPath
                             ?? string.Empty)
                             ?? string.Empty;

                // A relative path here would resolve against the working directory, so no
                // directory means no fallback.
                if (string.IsNullOrEmpty(exeDir)) return null;

                var filePath = Path.Combine(exeDir, "risk-disclosure.txt");

                // The file is read once, on first use of the lazy value, and the result is cached
                // for the process lifetime, including a null result.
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
        // Branding is read on every access, so a branded text that becomes non-blank later wins
        // without touching the cached file.
        var branded = GARVARIA.Domain.Branding.Brand.RiskDisclosure;
        if (!string.IsNullOrWhiteSpace(branded)) return branded;

        var bundled = BundledRiskLazy.Value;
        if (!string.IsNullOrWhiteSpace(bundled)) return bundled;

        return null;
    }

    /// <summary>
    /// The resolved Risk Disclosure body text, or an empty string if no source has content.
    /// </summary>
    public static string Text => ResolveText() ?? string.Empty;

    /// <summary>
    /// True when either the branded text or the bundled file has non-blank content.
    /// </summary>
    public static bool HasContent => !string.IsNullOrWhiteSpace(ResolveText());

    /// <summary>
    /// The body split into trimmed, non-empty paragraphs.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs => Split(Text);

    /// <summary>
    /// Single line breaks stay inside a paragraph; "a\n\n\n\nb" yields "a" and "b" because empty
    /// and whitespace-only pieces are dropped.
    /// </summary>
    private static IReadOnlyList<string> Split(string text) =>
        text.Split(_paragraphSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();
}
