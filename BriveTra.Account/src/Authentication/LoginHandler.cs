using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Handles account login and logout operations via API.
/// </summary>
public sealed class LoginHandler
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;
    private readonly TokenManager _tokenManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoginHandler"/> class.
    /// </summary>
    /// <param name="apiClient">The REST API client for making requests.</param>
    public LoginHandler(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LogManager.Instance.GetLogger("LoginHandler");
        _tokenManager = TokenManager.Instance;
    }

    /// <summary>
    /// Performs login with the provided credentials.
    /// </summary>
    /// <param name="username">Account username.</param>
    /// <param name="password">Account password.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>Login response with authentication tokens and account info, or null when login fails.</returns>
    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username cannot be empty", nameof(username));

        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password cannot be empty", nameof(password));

        _logger.Info($"Attempting login for user: {username}");

        var request = new LoginRequest
        {
            Username = username,
            Password = password,
            RememberMe = true
        };

        try
        {
            var response = await _apiClient.PostAsync<LoginRequest, LoginResponse>(
                "/api/Login/Login",
                request,
                cancellationToken) ?? throw new AuthenticationException("Login failed: No response from server");

            // Validate response
            if (string.IsNullOrWhiteSpace(response.Token))
                throw new AuthenticationException("Login failed: No authentication token received");

            // Save tokens
            _tokenManager.SaveTokens(
                response.Token,
                response.RefreshToken,
                response.TokenExpiry);

            // Update API client with new token
            _apiClient.SetAuthToken(response.Token);

            _logger.Info($"Login successful for user: {username}, AccountId: {response.Client?.Id}");

            return response;
        }
        catch (Exception ex)
        {
            _logger.Error($"Login failed for user: {username}", ex);

            // Clear tokens on failure
            _tokenManager.ClearTokens();
            
            try
            {
                // Best-effort reset in case login response/token wiring partially succeeded.
                _apiClient.ClearAuthToken();
            }
            catch (Exception clearEx)
            {
                _logger.Warning("Failed to clear auth token after login failure", clearEx);
            }
            return null;
        }
    }

    /// <summary>
    /// Performs logout and invalidates the current session.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("Attempting logout");

        try
        {
            // Tokens are cleared only after the server call succeeds; the catch blocks below clear
            // them on failure.
            await _apiClient.PostAsync<object, object>("/api/Logout/Logout", new { }, cancellationToken);

            // Clear all authentication data
            _tokenManager.ClearTokens();
            _apiClient.ClearAuthToken();

            _logger.Info("Logout successful");
        }
        catch (ObjectDisposedException ex)
        {
            _logger.Warning("RestApiClient was already disposed during logout; clearing tokens and continuing", ex);
            _tokenManager.ClearTokens();
            try
            {
                _apiClient.ClearAuthToken();
            }
            catch (Exception clearEx)
            {
                _logger.Warning("Failed to clear auth token after logout on disposed client", clearEx);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Logout failed", ex);

            // Clear tokens anyway on logout failure
            _tokenManager.ClearTokens();
            // Unlike the disposed case, this clear is not guarded, so a throw here replaces the
            // original exception.
            _apiClient.ClearAuthToken();

            // The original failure is rethrown after cleanup, so callers see a logout error even
            // though local tokens are gone.
            throw;
        }
    }
}
