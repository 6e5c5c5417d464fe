namespace BriveTra.Core.Models.Account.Authentication;

/// <summary>
/// Body of POST /api/Login/Login.
/// </summary>
public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RememberMe { get; set; }
}

/// <summary>
/// Body of POST /api/v2/client/Auth/Login.
/// </summary>
public class ClientLoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RememberMe { get; set; }
}

/// <summary>
/// Body of POST /api/Login/RefreshToken.
/// </summary>
public class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// Body of POST /api/v2/client/Auth/refresh-token.
/// </summary>
public class ClientRefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// Answer of POST /api/v2/client/Auth/refresh-token. TokenExpiry is in minutes.
/// </summary>
public class ClientRefreshTokenResponseDto
{
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public int TokenExpiry { get; set; }
}
