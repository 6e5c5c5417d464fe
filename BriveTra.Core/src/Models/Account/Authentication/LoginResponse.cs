using System.Text.Json.Serialization;
using BriveTra.Core.Models.Account.Profile;

namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// A signed-in session: the client, the tokens (TokenExpiry in minutes) and the session settings
/// the server hands out at login.
/// </summary>
public class LoginResponse
{
    public Client? Client { get; set; }
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int TokenExpiry { get; set; }
    public string? CompanyName { get; set; }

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
