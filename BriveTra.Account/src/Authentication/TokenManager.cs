using BriveTra.Infrastructure.Logging;
using System.Collections.Concurrent;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Manages authentication tokens for API requests.
/// </summary>
public sealed class TokenManager
{
    private static readonly Lazy<TokenManager> _instance = new(() => new TokenManager());
    private readonly FileLogger _logger;
    private readonly ConcurrentDictionary<string, TokenInfo> _tokens;
    private readonly System.Threading.Lock _lockObject = new();
    
    // Current active tokens
    private string? _currentAccessToken;
    private string? _currentRefreshToken;
    private DateTime _tokenExpiryTime;

    private TokenManager()
    {
        _tokens = new ConcurrentDictionary<string, TokenInfo>();
        _logger = LogManager.Instance.GetLogger("TokenManager");
    }

    /// <summary>
    /// Gets the singleton instance (Thread-safe with Lazy).
    /// </summary>
    public static TokenManager Instance => _instance.Value;

    /// <summary>
    /// Saves tokens after successful authentication with expiration based on server response.
    /// </summary>
    /// <param name="accessToken">Access token</param>
    /// <param name="refreshToken">Refresh token</param>
    /// <param name="tokenExpiryMinutes">Token expiry time in minutes from server (if null or not positive, uses default 120 minutes)</param>
    public void SaveTokens(string accessToken, string refreshToken, int? tokenExpiryMinutes = null)
    {
        // All three fields change under one lock, so readers never see a new access token paired
        // with the old refresh token or expiry.
        using (_lockObject.EnterScope())
        {
            _currentAccessToken = accessToken;
            _currentRefreshToken = refreshToken;
            
            // Use server-provided expiry time, fallback to 120 minutes (2 hours) as safer default
            var expiryMinutes = tokenExpiryMinutes.HasValue && tokenExpiryMinutes.Value > 0 ? tokenExpiryMinutes.Value : 120;
            // A null, zero or negative value falls back to 120 minutes; for example, 30 at 10:00
            // UTC gives 10:30 UTC, and 0 at 10:00 gives 12:00.
            _tokenExpiryTime = DateTime.UtcNow.AddMinutes(expiryMinutes);

            var tokenInfo = new TokenInfo
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = _tokenExpiryTime,
                CreatedAt = DateTime.UtcNow
            };

            // There is only the one fixed key, so each save replaces the previous entry instead of
            // adding another.
            _tokens["current"] = tokenInfo;
            _logger.Info($"Tokens saved. Expires at: {_tokenExpiryTime:yyyy-MM-dd HH:mm:ss} UTC");
        }
    }

    /// <summary>
    /// Gets the current access token.
    /// </summary>
    /// <returns>Access token or null if not authenticated</returns>
    public string? GetAccessToken()
    {
        using (_lockObject.EnterScope())
        {
            return _currentAccessToken;
        }
    }

    /// <summary>
    /// Gets the current refresh token.
    /// </summary>
    /// <returns>Refresh token or null if not authenticated</returns>
    public string? GetRefreshToken()
    {
        using (_lockObject.EnterScope())
        {
            return _currentRefreshToken;
        }
    }

    /// <summary>
    /// Checks if current access token is expired.
    /// </summary>
    /// <returns>True if expired or no token</returns>
    public bool IsTokenExpired()
    {
        using (_lockObject.EnterScope())
        {
            // With no token this reports expired. Otherwise it reports expired one minute early,
            // so an expiry of 10:00 counts as expired from 09:59.
            if (string.IsNullOrEmpty(_currentAccessToken))
            {
                return true;
            }

            // Check if token expires in less than 1 minute (safety buffer)
            return DateTime.UtcNow >= _tokenExpiryTime.AddMinutes(-1);
        }
    }

    /// <summary>
    /// Checks if current access token will be near expiry within the specified buffer time.
    /// </summary>
    /// <param name="buffer">Buffer time in which we check if token will expire</param>
    /// <returns>True if token will expire within buffer time or already expired</returns>
    public bool IsTokenNearExpiry(TimeSpan buffer)
    {
        // This is checked before the lock and the token test, so a negative buffer throws even
        // when signed out.
        if (buffer < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(buffer), "Buffer must be non-negative.");
        }

        using (_lockObject.EnterScope())
        {
            // This differs from IsTokenExpired: with no token the result is false, not true.
            if (string.IsNullOrEmpty(_currentAccessToken))
            {
                return false;
            }

            // An expiry of 10:00 with a five-minute buffer returns true from 09:55. A zero buffer
            // means true only at or after expiry.
            return DateTime.UtcNow >= _tokenExpiryTime.Subtract(buffer);
        }
    }

    /// <summary>
    /// Checks if user has valid tokens.
    /// </summary>
    /// <returns>True if authenticated with valid tokens</returns>
    public bool HasValidToken()
    {
        using (_lockObject.EnterScope())
        {
            // System.Threading.Lock allows the same thread to enter again, so calling
            // IsTokenExpired inside this scope does not block.
            return !string.IsNullOrEmpty(_currentAccessToken) && !IsTokenExpired();
        }
    }

    /// <summary>
    /// Gets token expiry time.
    /// </summary>
    /// <returns>Expiry time or null if no token</returns>
    public DateTime? GetTokenExpiryTime()
    {
        using (_lockObject.EnterScope())
        {
            // Only null is tested here, so an empty access token still returns its stored expiry.
            return _currentAccessToken == null ? null : (DateTime?)_tokenExpiryTime;
        }
    }

    /// <summary>
    /// Clears all stored tokens (logout).
    /// </summary>
    public void ClearTokens()
    {
        using (_lockObject.EnterScope())
        {
            _currentAccessToken = null;
            _currentRefreshToken = null;
            // With MinValue and null tokens, IsTokenExpired reports true and GetTokenExpiryTime
            // returns null until the next save.
            _tokenExpiryTime = DateTime.MinValue;
            _tokens.Clear();

            _logger.Info("All tokens cleared");
        }
    }

    /// <summary>
    /// Gets the current token information.
    /// </summary>
    /// <returns>Token info or null</returns>
    public TokenInfo? GetCurrentTokenInfo()
    {
        // This reads the concurrent dictionary without taking the lock. It returns null before the
        // first save and after ClearTokens.
        _tokens.TryGetValue("current", out var info);
        return info;
    }
}

/// <summary>
/// Contains token information.
/// </summary>
public sealed class TokenInfo
{
    /// <summary>
    /// Gets or sets the access token.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the refresh token.
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Gets or sets the expiry time.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Gets or sets creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Gets whether token is expired.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;

    /// <summary>
    /// Gets whether token is near expiry (within 1 minute).
    /// </summary>
    public bool IsNearExpiry => DateTime.UtcNow >= ExpiresAt.AddMinutes(-1);

    /// <summary>
    /// Gets time until expiry.
    /// </summary>
    public TimeSpan TimeUntilExpiry => ExpiresAt - DateTime.UtcNow;
}
