/*
 * Holds the server's reply to a login, with each property bound to a camelCase JSON key through
 * its JsonPropertyName attribute. String members and Client start non-null, so a reply that lacks
 * those keys still gives empty strings and an empty client object.
 */
using System;
using System.Text.Json.Serialization;
using ClientDto = BriveTra.Core.Models.Account.Profile.ClientDTO;

namespace GARVARIA.Domain.DTOs
{
    public class LoginResponseDto
    {
        [JsonPropertyName("enableNews")]
        public bool EnableNews { get; set; }

        [JsonPropertyName("isTermsAccepted")]
        public bool IsTermsAccepted { get; set; }

        [JsonPropertyName("requireChangePassword")]
        public bool RequireChangePassword { get; set; }

        /// <summary>
        /// Stays null when the reply has no lastLoginTime key, so callers must check it before use.
        /// </summary>
        [JsonPropertyName("lastLoginTime")]
        public DateTime? LastLoginTime { get; set; }

        [JsonPropertyName("tokenExpiry")]
        public int TokenExpiry { get; set; }

        /// <summary>
        /// The JSON key is "doublePlacesForAmountFormatting" while the property says Decimal;
        /// renaming either side must keep the attribute text, or the value falls back to 0.
        /// </summary>
        [JsonPropertyName("doublePlacesForAmountFormatting")]
        public int DecimalPlacesForAmountFormatting { get; set; }

        /// <summary>
        /// Nullable, so a missing duration stays null rather than becoming TimeSpan.Zero.
        /// </summary>
        [JsonPropertyName("reQuoteTimeoutDuration")]
        public TimeSpan? ReQuoteTimeoutDuration { get; set; }

        [JsonPropertyName("lastTickTime")]
        public DateTime? LastTickTime { get; set; }

        [JsonPropertyName("client")]
        public ClientDto Client { get; set; } = new ClientDto();

        [JsonPropertyName("gmtOffset")]
        public string GmtOffset { get; set; } = string.Empty;

        [JsonPropertyName("serverGMTOffset")]
        public string ServerGMTOffset { get; set; } = string.Empty;

        [JsonPropertyName("sliderNewsContent")]
        public string SliderNewsContent { get; set; } = string.Empty;

        [JsonPropertyName("privateSliderNewsContent")]
        public string PrivateSliderNewsContent { get; set; } = string.Empty;

        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonPropertyName("companyName")]
        public string CompanyName { get; set; } = string.Empty;
    }
}
