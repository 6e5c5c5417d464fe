/*
 * Holds license details: identity and acquisition date, cancel and suspend flags, enabled platform
 * features, branding and contact links, and mobile build numbers with a force-upgrade flag.
 */
namespace GARVARIA.Domain.Models;

/// <summary>
/// As a record, two instances are equal when all properties match, but the PlatformFeatures list is
/// compared by reference, not by contents.
/// </summary>
public record VerifyLicenseModel
{
    public int Id { get; set; }

    public string? CompanyName { get; set; }

    public DateTime AcquisitionDate { get; set; }

    public List<string>? PlatformFeatures { get; set; }

    public string? IpAddressV4 { get; set; }

    public bool Canceled { get; set; }

    public bool Suspended { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? LogoUrl { get; set; }

    public string? WebsiteUrl { get; set; }

    public string? Email { get; set; }

    public string? FacebookUrl { get; set; }

    public string? YouTubeUrl { get; set; }

    public string? LinkedInUrl { get; set; }

    public string? XUrl { get; set; }

    public string? DemoAccountNodeId { get; set; }

    public string? ContactNumber { get; set; }

    public string? HelpPageUrl { get; set; }

    public string? PrivacyPolicyUrl { get; set; }

    public string? TermsOfServiceUrl { get; set; }

    public bool ForceUpgrade { get; set; }

    /// <summary>
    /// Both build numbers are plain integers; no range or ordering is enforced here.
    /// </summary>
    public int IOSBuild { get; set; }

    public int AndroidBuild { get; set; }

    public string? WhatsNew { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? Address { get; set; }
}
