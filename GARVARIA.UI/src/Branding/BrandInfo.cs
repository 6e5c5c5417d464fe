/*
 * Passes the Domain brand definition through to the UI as read-only static properties. Each
 * property reads the matching Brand member on every access, so nothing is cached or rewritten
 * here. A value shown in the UI can only be changed in Brand, not in this class.
 */
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Branding;

/// <summary>
/// Branding bridge for the UI; every value comes from the Domain brand definition.
/// </summary>
public static class BrandInfo
{
    public static string Product => Brand.Product;
    public static string DisplayName => Brand.DisplayName;
    public static string LegalName => Brand.LegalName;
    public static string Company => Brand.Company;
    public static string Copyright => Brand.Copyright;
    public static string Version => Brand.Version;
    public static string Tagline => Brand.Tagline;

    /// <summary>
    /// Identity values for local storage and the platform bundle are forwarded as-is, so this class
    /// adds no path building or formatting.
    /// </summary>
    public static string AppDataFolder => Brand.AppDataFolder;
    public static string BundleId => Brand.BundleId;

    /// <summary>
    /// Link and endpoint values, including the social, download, update and API addresses, are
    /// returned exactly as Brand holds them; any URL composition happens there.
    /// </summary>
    public static string Website => Brand.Website;
    public static string SupportEmail => Brand.SupportEmail;
    public static string SupportUrl => Brand.SupportUrl;
    public static string TelegramHandle => Brand.TelegramHandle;
    public static string TelegramDisplay => Brand.TelegramDisplay;
    public static string TelegramUrl => Brand.TelegramUrl;
    public static string WelcomeBannerUrl => Brand.WelcomeBannerUrl;
    public static string FacebookUrl => Brand.FacebookUrl;
    public static string InstagramUrl => Brand.InstagramUrl;
    public static string YouTubeUrl => Brand.YouTubeUrl;
    public static string LinkedInUrl => Brand.LinkedInUrl;
    public static string XUrl => Brand.XUrl;
    public static string ContactSalesUrl => Brand.ContactSalesUrl;
    public static string HelpPageUrl => Brand.HelpPageUrl;
    public static string ApiBaseUrl => Brand.ApiBaseUrl;
    public static string LicenseApiUrl => Brand.LicenseApiUrl;
    public static string DownloadBaseUrl => Brand.DownloadBaseUrl;
    public static string UpdateFeedUrl => Brand.UpdateFeedUrl;
    public static string InstallPlatformUrl => Brand.InstallPlatformUrl;
    public static string WebTraderUrl => Brand.WebTraderUrl;
    public static string NavigatorStoreName => Brand.NavigatorStoreName;
    public static string NavigatorStoreUrl => Brand.NavigatorStoreUrl;
    public static string NavigatorLocalScriptName => Brand.NavigatorLocalScriptName;
    public static string NavigatorServerScriptName => Brand.NavigatorServerScriptName;

    public static string CopyrightFooter => Brand.CopyrightFooter;
    public static string TitleWithVersion => Brand.TitleWithVersion;
    public static string WelcomeTitle => Brand.WelcomeTitle;
    public static string SupportWelcome => Brand.SupportWelcome;
    public static string MonitoringTitle => Brand.MonitoringTitle;
    public static string StoreTitle => Brand.StoreTitle;
}
