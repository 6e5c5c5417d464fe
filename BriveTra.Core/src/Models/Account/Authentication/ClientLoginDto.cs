/*
 * Holds the v2 login answer as System.Text.Json reads it: the client's identity and contact fields
 * come first, then the tokens and session settings at the same level, not nested under a client
 * object.
 */
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// Answer of the v2 client login: the client's own fields flat beside the session settings.
/// </summary>
public class ClientLoginDto
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public string? UserName { get; set; }
    public string? FirstName { get; set; }
    public string? SecondName { get; set; }
    public string? ThirdName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Fax { get; set; }
    public string? Pob { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public bool ReadOnly { get; set; }
    public bool ForceChangePassword { get; set; }

    /// <summary>
    /// Token and RefreshToken start as empty strings, so a body that lacks them still leaves
    /// non-null values.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int TokenExpiry { get; set; }
    public string? CompanyName { get; set; }

    /// <summary>
    /// The JSON name is doublePlacesForAmountFormatting; this attribute maps it onto the
    /// differently named property.
    /// </summary>
    [JsonPropertyName("doublePlacesForAmountFormatting")]
    public int DecimalPlacesForAmountFormatting { get; set; }

    public bool EnableNews { get; set; }
    public string? GmtOffset { get; set; }
    public string? ServerGmtOffset { get; set; }
    public bool IsTermsAccepted { get; set; }
    public bool RequireChangePassword { get; set; }
    public DateTime? LastLoginTime { get; set; }
    public DateTime? LastTickTime { get; set; }
    public string? SliderNewsContent { get; set; }
    public string? PrivateSliderNewsContent { get; set; }
    public TimeSpan? ReQuoteTimeoutDuration { get; set; }
}
