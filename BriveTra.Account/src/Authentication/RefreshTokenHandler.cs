using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

/// <summary>
/// Handles automatic refresh of authentication tokens.
/// </summary>
public sealed class RefreshTokenHandler
{
    /// <summary>
    /// This matches AutoRefreshBuffer in AuthenticationService, so both layers agree on when a
    /// token is near expiry.
    /// </summary>
    private static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(2); // Refresh 2 minutes before expiry

    private readonly IRestApiClient _apiClient;
    private readonly Lock _lockObject;
    private readonly FileLogger _logger;
    private readonly TokenManager _tokenManager;
    private Task<bool>? _refreshTask;

    /// <summary>
    /// Initializes a new instance of the <see cref="RefreshTokenHandler"/> class.
    /// </summary>
    /// <param name="apiClient">The REST API client for making requests.</param>
    public RefreshTokenHandler(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _lockObject = new Lock();
        _logger = LogManager.Instance.GetLogger("RefreshTokenHandler");
        _tokenManager = TokenManager.Instance;
    }

    /// <summary>
    /// Attempts to refresh the access token using the refresh token if it is near expiry.
    /// This method is thread-safe and prevents multiple simultaneous refresh attempts.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>True if refresh was successful; otherwise, false.</returns>
    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        return RefreshTokenAsync(cancellationToken, forceRefresh: false);
    }

    /// <summary>
    /// Attempts to refresh the access token using the refresh token.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <param name="forceRefresh">
    /// When true, refresh is always attempted. When false, refresh is attempted only if token is near expiry.
    /// </param>
    /// <returns>True if refresh was successful; otherwise, false.</returns>
    public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        if (!forceRefresh && !_tokenManager.IsTokenNearExpiry(RefreshBuffer))
        {
            _logger.Info("Skipping token refresh: token is not near expiry");
            return false;
        }

        // If a refresh is already in progress, wait for it to complete
        Task<bool>? currentRefreshTask;
        // The check and the assignment happen under one lock, so concurrent callers share one
        // in-flight refresh instead of each posting the refresh token.
        using (_lockObject.EnterScope())
        {
            // A completed task is never reused, so every call after a finished refresh starts a
            // new one.
            if (_refreshTask != null && !_refreshTask.IsCompleted)
            {
                _logger.Info("Token refresh already in progress, waiting for completion");
                currentRefreshTask = _refreshTask;
            }
            else
            {
                // The task is created with the first caller's cancellation token, so cancelling
                // that caller also cancels the refresh for everyone waiting on it.
                _refreshTask = PerformRefreshAsync(cancellationToken);
                currentRefreshTask = _refreshTask;
            }
        }
        return await currentRefreshTask;
    }

    /// <summary>
    /// Performs the actual refresh operation.
    /// </summary>
    private async Task<bool> PerformRefreshAsync(CancellationToken cancellationToken)
    {
        var refreshToken = _tokenManager.GetRefreshToken();
        // With no refresh token the refresh fails quietly and returns false rather than throwing.
        if (string.IsNullOrEmpty(refreshToken))
        {
            _logger.Warning("No refresh token available");
            return false;
        }

        _logger.Info("Attempting to refresh access token");

        var request = new RefreshTokenRequest
        {
            RefreshToken = refreshToken
        };

        try
        {
            // Call refresh token endpoint
            var response = await _apiClient.PostAsync<RefreshTokenRequest, LoginResponse>(
                "/api/Login/RefreshToken",
                request,
                cancellationToken);

            if (response == null)
            {
                _logger.Error("Token refresh failed: No response from server");
                return false;
            }

            // Validate response
            if (string.IsNullOrEmpty(response.Token) || string.IsNullOrEmpty(response.RefreshToken))
            {
                _logger.Error("Token refresh failed: Invalid tokens received");
                return false;
            }

            // Update stored tokens
            _tokenManager.SaveTokens(
                response.Token,
                response.RefreshToken,
                response.TokenExpiry);

            // Update API client with new token
            _apiClient.SetAuthToken(response.Token);

            _logger.Info("Token refresh successful");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Token refresh failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Background service method that automatically refreshes tokens before expiry.
    /// </summary>
    /// <param name="checkInterval">How often to check for token expiry.</param>
    /// <param name="cancellationToken">Cancellation token to stop the background service.</param>
    public async Task StartAutoRefreshAsync(TimeSpan checkInterval, CancellationToken cancellationToken = default)
    {
        _logger.Info($"Starting auto-refresh with interval: {checkInterval.TotalMinutes} minutes");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(checkInterval, cancellationToken);

                // Check if token needs refresh
                if (_tokenManager.IsTokenNearExpiry(RefreshBuffer))
                {
                    _logger.Info("Token near expiry, attempting auto-refresh");
                    // The result is ignored; a failed refresh is logged inside and the loop keeps
                    // checking.
                    await RefreshTokenAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Auto-refresh cancelled");
                // Cancellation from the delay or the refresh ends the loop; the refresh itself
                // returns false on cancellation instead of throwing, so the loop notices only at
                // the next delay.
                break;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in auto-refresh loop", ex);
            }
        }
    }
}
