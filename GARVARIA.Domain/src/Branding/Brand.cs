using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GARVARIA.Domain.Branding;

/// <summary>
/// Central accessor for the current deployment's branding metadata.
///
/// Values are embedded as <see cref="AssemblyMetadataAttribute"/> entries keyed
/// under the "Branding.*" namespace. If a deployment doesn't override a value,
/// it falls back to <see cref="BrandLinks"/> (the social/contact catalogue) and,
/// for fields that have no entry there, to a hardcoded default.
///
/// Callers should use <see cref="Brand"/> for company/product identity and
/// <see cref="BrandLinks"/> for URLs to specific pages (portals, social, etc.).
/// </summary>
public static class Brand
{
    /// <summary>
    /// Filled once by the static initializer and never reloaded afterwards. Keys compare
    /// case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> _meta = LoadMetadata();
    /// <summary>
    /// Also case-insensitive, so "version" and "Version" name the same override.
    /// </summary>
    private static readonly Dictionary<string, string> _runtimeOverrides = new(StringComparer.OrdinalIgnoreCase);

    public static string Product => Get("Branding.Product", "ExampleTrader");
    public static string DisplayName => Get("Branding.DisplayName", "Example Trader");
    public static string LegalName => Get("Branding.LegalName", "Fabrikam Holdings Co");
    public static string Company => Get("Branding.Company", "GARVARIA");
    public static string Copyright => GetRuntime("Copyright")
        ?? Get("Branding.Copyright", "Copyright (c) Fabrikam Holdings Co");

    /// <summary>
    /// Build version string. A runtime override wins; otherwise the value comes
    /// from the embedded Branding.Version metadata, or empty when unset.
    /// </summary>
    public static string Version => GetRuntime("Version") ?? Get("Branding.Version", string.Empty);

    /// <summary>
    /// The default tagline embeds DisplayName, so it follows a metadata DisplayName even when
    /// Tagline itself is unset.
    /// </summary>
    public static string Tagline => Get("Branding.Tagline", DisplayName + " provides access to financial markets allowing users to perform technical analysis and use algo trading programs.");
    public static string AppDataFolder => Get("Branding.AppDataFolder", "ExampleTrader");
    public static string BundleId => Get("Branding.BundleId", "com.example.trader");
    public static string DataEntropySalt => Get("Branding.DataEntropySalt", "YOUR_DATA_ENTROPY_SALT");
    public static string DefaultServer => Get("Branding.DefaultServer", string.Empty);

    // ---------- company links (runtime overrides) ----------

    public static string Website => GetRuntime("Website") ?? string.Empty;
    public static string SupportEmail => GetRuntime("SupportEmail") ?? string.Empty;
    public static string SupportUrl => GetRuntime("SupportUrl") ?? string.Empty;
    public static string ContactNumber => GetRuntime("ContactNumber") ?? string.Empty;
    public static string Address => GetRuntime("Address") ?? string.Empty;
    public static string LogoUrl => GetRuntime("LogoUrl") ?? string.Empty;
    /// <summary>
    /// Falls back to Website, which is itself empty unless a "Website" override is set.
    /// </summary>
    public static string HelpPageUrl => GetRuntime("HelpPageUrl") ?? Website;
    public static string ContactSalesUrl => GetRuntime("ContactSalesUrl") ?? string.Empty;

    // ---------- social (from BrandLinks catalogue) ----------

    public static string FacebookUrl => BrandLinks.Facebook.Count > 0 ? BrandLinks.Facebook[0].Url : string.Empty;
    /// <summary>
    /// Each social property uses only the first entry of its BrandLinks list. Later entries are
    /// ignored here.
    /// </summary>
    public static string InstagramUrl => BrandLinks.Instagram.Count > 0 ? BrandLinks.Instagram[0].Url : string.Empty;
    public static string YouTubeUrl => BrandLinks.YouTube.Count > 0 ? BrandLinks.YouTube[0].Url : string.Empty;
    public static string LinkedInUrl => BrandLinks.LinkedIn.Count > 0 ? BrandLinks.LinkedIn[0].Url : string.Empty;
    public static string XUrl => BrandLinks.X.Count > 0 ? BrandLinks.X[0].Url : string.Empty;
    public static string TelegramUrl => BrandLinks.Telegram.Count > 0 ? BrandLinks.Telegram[0].Url : string.Empty;
    /// <summary>
    /// Welcome-dialog banner. Runtime override wins; falls back to the
    /// per-brand <see cref="BrandLinks.WelcomeBannerUrl"/> descriptor.
    /// </summary>
    public static string WelcomeBannerUrl => GetRuntime("WelcomeBannerUrl") ?? BrandLinks.WelcomeBannerUrl;
    public static string TelegramHandle => BrandLinks.Telegram.Count > 0 ? BrandLinks.Telegram[0].Url : string.Empty;
    /// <summary>
    /// Falls back to DisplayName when no Telegram link exists.
    /// </summary>
    public static string TelegramDisplay => BrandLinks.Telegram.Count > 0 ? BrandLinks.Telegram[0].Label : DisplayName;

    // ---------- legal ----------

    /// <summary>
    /// EULA risk-disclosure paragraph, supplied as a runtime override.
    /// </summary>
    public static string EulaRiskDisclosure => GetRuntime("EulaRiskDisclosure") ?? string.Empty;

    /// <summary>
    /// Long-form risk-disclosure paragraph, supplied as a runtime override.
    /// </summary>
    public static string RiskDisclosure => GetRuntime("RiskDisclosure") ?? string.Empty;

    /// <summary>
    /// Checks the runtime override first, then metadata. LicenseApiUrl and LicenseApiKey read
    /// metadata only.
    /// </summary>
    public static string ApiBaseUrl => GetRuntime("ApiBaseUrl") ?? Get("Branding.ApiBaseUrl", string.Empty);
    public static string LicenseApiUrl => Get("Branding.LicenseApiUrl", string.Empty);
    public static string LicenseApiKey => Get("Branding.LicenseApiKey", string.Empty);

    /// <summary>
    /// Numeric tenant id read from the embedded Branding.CompanyId metadata.
    /// Falls back to 0 if unset or not a number.
    /// </summary>
    public static int CompanyId
    {
        get
        {
            // For example, "42" gives 42, while "", "abc" and "99999999999" (which overflows int)
            // all give 0.
            var raw = Get("Branding.CompanyId", string.Empty);
            return int.TryParse(raw, out var v) ? v : 0;
        }
    }

    public static string DownloadBaseUrl => GetRuntime("DownloadBaseUrl") ?? string.Empty;
    public static string UpdateFeedUrl => GetRuntime("UpdateFeedUrl") ?? Get("Branding.UpdateFeedUrl", string.Empty);
    public static string InstallPlatformUrl => GetRuntime("InstallPlatformUrl") ?? string.Empty;

    /// <summary>
    /// WebTrader product URL — backed by <see cref="BrandLinks.WebTraderUrl"/>, then a
    /// runtime override, then the brand's own website.
    /// </summary>
    public static string WebTraderUrl
    {
        get
        {
            // Unlike most properties here, a non-blank BrandLinks value wins over a runtime
            // override. Whitespace-only values are skipped at each step.
            var fromBrandLinks = BrandLinks.WebTraderUrl;
            if (!string.IsNullOrWhiteSpace(fromBrandLinks)) return fromBrandLinks;
            var fromRuntime = GetRuntime("WebTraderUrl");
            if (!string.IsNullOrWhiteSpace(fromRuntime)) return fromRuntime;
            return Website; // last-resort fallback to the brand's own site
        }
    }

    /// <summary>
    /// Brand-specific prop portal URL — surfaced from <see cref="BrandLinks.PropPortalUrl"/>.
    /// </summary>
    public static string PropCrmUrl => BrandLinks.PropPortalUrl;

    /// <summary>
    /// Brand-specific broker / reseller portal — surfaced from
    /// <see cref="BrandLinks.BrokerPortalUrl"/>.
    /// </summary>
    public static string BrokerCrmUrl => BrandLinks.BrokerPortalUrl;
    public static string BackofficeUrl => GetRuntime("BackofficeUrl") ?? string.Empty;

    /// <summary>
    /// Demo-account creator URL — surfaced from <see cref="BrandLinks.DemoAccountUrl"/>.
    /// </summary>
    public static string DemoAccountCreatorUrl => BrandLinks.DemoAccountUrl;

    // ---------- Navigator ----------

    public static string NavigatorStoreName => Get("Branding.NavigatorStoreName", "Store");
    public static string NavigatorStoreUrl => GetRuntime("NavigatorStoreUrl") ?? string.Empty;
    public static string NavigatorLocalScriptName => Get("Branding.NavigatorLocalScriptName", "Local Script");
    public static string NavigatorServerScriptName => Get("Branding.NavigatorServerScriptName", "Server Scripts");

    // ---------- welcome dialog composites ----------

    public static string CopyrightFooter => $"© {System.DateTime.Now.Year} {DisplayName}";
    /// <summary>
    /// An empty Version leaves a trailing "v", e.g. "Example Trader v".
    /// </summary>
    public static string TitleWithVersion => $"{DisplayName} v{Version}";

    public static string WelcomeTitle => $"Welcome to {DisplayName}";
    public static string SupportWelcome => $"Welcome to {DisplayName} Support! How can we help you today?";
    public static string MonitoringTitle => $"Monitoring {DisplayName}";
    public static string StoreTitle => $"{DisplayName} Store";

    // ---------- runtime overrides ----------

    /// <summary>
    /// Set a runtime override that takes precedence over embedded metadata.
    /// An empty or whitespace value removes the override.
    /// </summary>
    public static void SetRuntimeOverride(string key, string value)
    {
        // A null or whitespace key is ignored without error.
        if (string.IsNullOrWhiteSpace(key)) return;
        // Removing rather than storing keeps whitespace out of the map, so GetRuntime returns null
        // and callers fall through to metadata or defaults.
        if (string.IsNullOrWhiteSpace(value)) { _runtimeOverrides.Remove(key); return; }
        _runtimeOverrides[key] = value;
    }

    // ---------- internal ----------

    private static string? GetRuntime(string key)
    {
        // Whitespace values count as absent, so callers' ?? fallbacks apply.
        return _runtimeOverrides.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
    }

    private static Dictionary<string, string> LoadMetadata()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Prefer the assembly that carries Branding.* metadata — the entry
            // assembly first, then this assembly.
            Assembly? asm = ResolveBrandedAssembly();
            // With no assembly found the map stays empty, so every Get returns its fallback.
            if (asm == null) return d;
            foreach (AssemblyMetadataAttribute a in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                // The first attribute with a given key wins. Later duplicates, compared
                // case-insensitively, are skipped.
                if (string.IsNullOrEmpty(a.Key) || d.ContainsKey(a.Key)) continue;
                // A null Value is stored as empty, which Get then treats as unset.
                d[a.Key] = a.Value ?? string.Empty;
            }
        }
        catch
        {
            // metadata lookup must never crash boot
        }
        return d;
    }

    private static Assembly? ResolveBrandedAssembly()
    {
        var entry = Assembly.GetEntryAssembly();
        // The entry assembly is used only if it carries at least one "Branding." key.
        // GetEntryAssembly can return null, for example under an unmanaged host.
        if (entry is not null && HasBrandingKeys(entry)) return entry;

        var domain = typeof(Brand).Assembly;
        if (HasBrandingKeys(domain)) return domain;

        // When neither assembly has branding keys, this returns the entry assembly if present,
        // else this one. Its metadata then holds no "Branding." keys, so lookups fall back.
        return entry ?? domain;
    }

    private static bool HasBrandingKeys(Assembly asm)
    {
        return asm.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a => a.Key?.StartsWith("Branding.", StringComparison.Ordinal) == true);
    }

    private static string Get(string key, string fallback)
    {
        // Empty or whitespace metadata counts as unset and yields the fallback.
        return _meta.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
    }
}
