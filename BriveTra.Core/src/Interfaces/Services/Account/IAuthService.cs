using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Common.Responses;

namespace BriveTra.Core.Interfaces.Services.Account;

/// <summary>
/// Defines methods for authenticating and managing user sessions.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Validates user credentials, creates a new session, and establishes authentication state.
    /// </summary>
    Task<ApiResponse<LoginResponse>> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends the current user session and clears authentication state.
    /// </summary>
    Task<ApiResponse<bool>> LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the authentication token to extend the session lifetime.
    /// </summary>
    Task<ApiResponse<LoginResponse>> RefreshTokenAsync(
        RefreshTokenRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if the current token is still valid.
    /// </summary>
    bool IsTokenValid();

    /// <summary>
    /// Retrieves the current token from local storage.
    /// </summary>
    string? GetCurrentToken();
}
