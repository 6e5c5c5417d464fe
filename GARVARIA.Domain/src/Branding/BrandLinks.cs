using System;
using System.Collections.Generic;
using System.Linq;

namespace GARVARIA.Domain.Branding;

/// <summary>
/// Socialne odkazy platformy značenia a ďalšie URL sloty.
/// <para>
/// Bez dát je zoznam prázdny — konzumenti čítajú bez null-check (Array.Empty).
/// Zoznam platformy sa pri importe nahradí celý; zmena sa ohlási cez <see cref="Updated"/>.
/// </para>
/// </summary>
public static class BrandLinks
{
    /// <summary>
    /// Keys match ignoring case, so "telegram" and "Telegram" name the same platform; a later
    /// ApplyPlatform under either spelling replaces the stored list.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BrandSocialLink>> _platforms =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<BrandSocialLink> Telegram => Get("Telegram");
    public static IReadOnlyList<BrandSocialLink> Instagram => Get("Instagram");
    public static IReadOnlyList<BrandSocialLink> Facebook => Get("Facebook");
    public static IReadOnlyList<BrandSocialLink> YouTube => Get("YouTube");
    public static IReadOnlyList<BrandSocialLink> LinkedIn => Get("LinkedIn");
    public static IReadOnlyList<BrandSocialLink> X => Get("X");

    /// <summary>Ostatné URL platformy. Prázdny reťazec = nie je.</summary>
    private static readonly Dictionary<string, string> _slots = new(StringComparer.OrdinalIgnoreCase);

    public static string WebTraderUrl => GetSlot("WebTraderUrl");
    public static string WelcomeBannerUrl => GetSlot("WelcomeBannerUrl");
    public static string WelcomeBannerDarkUrl => GetSlot("WelcomeBannerDarkUrl");
    public static string PropPortalUrl => GetSlot("PropPortalUrl");
    public static string BrokerPortalUrl => GetSlot("BrokerPortalUrl");
    public static string DemoAccountUrl => GetSlot("DemoAccountUrl");

    /// <summary>Biela (dark-mode) verzia loga. Prázdna = nie je.</summary>
    public static string LogoDarkUrl => GetSlot("LogoDarkUrl");

    /// <summary>URL telegram navigátora. Prázdna = nie je.</summary>
    public static string TelegramNavigatorUrl => GetSlot("TelegramNavigatorUrl");

    /// <summary>Preferovaná platforma pre kontakt s predajom. Prázdna = nie je.</summary>
    public static string SalesContactPlatform => GetSlot("SalesContactPlatform");

    /// <summary>Platforma loga v desktop shelli. Prázdna = nie je.</summary>
    public static string DesktopLogoPlatform => GetSlot("DesktopLogoPlatform");

    /// <summary>
    /// Vyvolaný pri každej zmene zoznamov platforiem alebo slotov.
    /// </summary>
    public static event Action? Updated;

    public static IReadOnlyList<BrandSocialLink> Get(string platform)
        => _platforms.TryGetValue(platform, out var v) ? v : Array.Empty<BrandSocialLink>();

    /// <summary>Nastaví odkazy platformy. Prázdny/null zoznam platformu odstráni.</summary>
    /// <param name="links">Zoznam odkazov alebo null.</param>
    public static void ApplyPlatform(string platform, IEnumerable<BrandSocialLink>? links)
    {
        if (string.IsNullOrEmpty(platform)) return;
        // Links with a blank Url are dropped before storing, so a list of only blank entries
        // counts as empty and removes the platform.
        var list = links?.Where(l => !string.IsNullOrWhiteSpace(l.Url)).ToList() ?? new List<BrandSocialLink>();
        if (list.Count == 0)
        {
            // Updated fires only when something was actually removed, so clearing an absent
            // platform raises no event.
            if (_platforms.Remove(platform)) Updated?.Invoke();
            return;
        }
        // The filtered copy replaces the whole previous list; links are never merged with the old
        // ones.
        _platforms[platform] = list;
        // Fires on every non-empty apply, even when the new list equals the old one.
        Updated?.Invoke();
    }

    /// <summary>
    /// A missing slot yields an empty string, never null, so callers test for emptiness instead of
    /// null.
    /// </summary>
    public static string GetSlot(string slot) => _slots.TryGetValue(slot, out var v) ? v : string.Empty;

    /// <summary>Nastaví URL slotu — prázdny/null = nie je.</summary>
    public static void ApplySlot(string slot, string? url)
    {
        if (string.IsNullOrEmpty(slot)) return;
        // A whitespace-only URL is treated like null and clears the slot rather than being stored.
        if (string.IsNullOrWhiteSpace(url))
        {
            if (_slots.Remove(slot)) Updated?.Invoke();
            return;
        }
        _slots[slot] = url;
        Updated?.Invoke();
    }

    /// <summary>Reset — vymaže všetky hodnoty; ak nejaké boli, vyvolá Updated.</summary>
    public static void Reset()
    {
        // Counts are read before clearing so Reset raises Updated only when values existed.
        var changed = _platforms.Count > 0 || _slots.Count > 0;
        _platforms.Clear();
        _slots.Clear();
        if (changed) Updated?.Invoke();
    }
}
