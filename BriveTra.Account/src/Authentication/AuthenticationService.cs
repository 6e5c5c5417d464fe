/*
 * Coordinates client sign-in, sign-out and token renewal against two server API generations,
 * trying the V2 endpoints first and using LoginHandler or RefreshTokenHandler for V1 only when a
 * V2 login or logout fails in a way IsV2EndpointMissing accepts, or when a V2 refresh fails in any
 * way. Tokens are kept in the shared TokenManager.Instance and are set on the REST client's auth
 * header after each successful login or refresh. A background loop started after login checks once
 * a minute whether the token expires within two minutes and, if so, calls RefreshTokenAsync.
 * Logout and re-initialization cancel that loop. Instances come only from Initialize, which
 * replaces the previous instance under a lock.
 */
using BriveTra.Core.Interfaces.Connections;
using System.Net;
using System.Threading;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Authentication;

using Client = BriveTra.Core.Models.Account.Profile.Client;

/// <summary>
/// High-level authentication service coordinating login, logout, and token refresh.
/// </summary>
public sealed class AuthenticationService
{
    private static readonly Lazy<AuthenticationService> _instance =
        new(() => throw new InvalidOperationException(
            "AuthenticationService must be initialized with Initialize() method"));

    /// <summary>
    /// Serializes Initialize so that stopping the old instance's loop and storing the new instance
    /// happen as one step when two threads initialize at once.
    /// </summary>
    private static readonly Lock _initLock = new();
    /// <summary>
    /// Latest instance built by Initialize, kept so the next Initialize call can stop its
    /// auto-refresh loop before replacing it.
    /// </summary>
    private static AuthenticationService? _initializedInstance;
    /// <summary>
    /// The loop checks once per minute, and AutoRefreshBuffer sets the window it looks for. For
    /// example, a token expiring at 10:00 is first caught by a check between 9:58 and 9:59.
    /// </summary>
    private static readonly TimeSpan AutoRefreshCheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AutoRefreshBuffer = TimeSpan.FromMinutes(2);

    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;
    private readonly LoginHandler _loginHandler;
    private readonly RefreshTokenHandler _refreshTokenHandler;
    private readonly TokenManager _tokenManager;
    /// <summary>
    /// Owned by StartAutoRefresh and StopAutoRefresh; both fields are null while no loop is
    /// running.
    /// </summary>
    private CancellationTokenSource? _autoRefreshCts;
    private Task? _autoRefreshTask;

    /// <summary>
    /// Private, so Initialize is the only way to build an instance. Both handlers and this service
    /// share the same TokenManager.Instance, so tokens saved by one path are seen by the others.
    /// </summary>
    private AuthenticationService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _loginHandler = new LoginHandler(apiClient);
        _refreshTokenHandler = new RefreshTokenHandler(apiClient);
        _tokenManager = TokenManager.Instance;
        _logger = LogManager.Instance.GetLogger("AuthenticationService");

        _logger.Info("AuthenticationService initialized");
    }

    /// <summary>Gets whether the current session is authenticated with a valid token.</summary>
    public bool IsAuthenticated => _tokenManager.HasValidToken();

    /// <summary>Gets the current token expiry time.</summary>
    public DateTime? TokenExpiryTime => _tokenManager.GetTokenExpiryTime();

    /// <summary>Initializes the authentication service with an API client.</summary>
    public static AuthenticationService Initialize(IRestApiClient apiClient)
    {
        using (_initLock.EnterScope())
        {
            // Ensure we stop the old instance's auto-refresh before replacing it
            if (_initializedInstance != null)
                _initializedInstance.StopAutoRefresh();

            _initializedInstance = new AuthenticationService(apiClient);
            return _initializedInstance;
        }
    }

    /// <summary>
    /// Performs login with username and password.
    /// Tries the V2 endpoint first and falls back to V1 when the V2 endpoint is not available.
    /// After successful login, auto-refresh can be enabled.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(
        string username,
        string password,
        bool enableAutoRefresh = true,
        CancellationToken cancellationToken = default)
    {
        _logger.Info($"Login requested for user: {username} (V2-first)");

        // Errors are sorted by type: V2 credential and validation rejections are rethrown
        // unchanged, endpoint-missing failures fall through to V1, and any other exception, such
        // as the ArgumentException for an empty username, propagates.
        try
        {
            // rememberMe is fixed at false here. The V2 method saves tokens and starts
            // auto-refresh itself, so this path only has to map the result.
            var loginDto = await LoginClientV2Async(username, password, false, enableAutoRefresh, cancellationToken);
            return MapClientLoginDtoToLoginResponse(loginDto);
        }
        catch (AuthenticationException)
        {
            // V2 responded but rejected credentials/session. Bubble up instead of retrying V1.
            throw;
        }
        catch (ValidationException)
        {
            throw;
        }
        catch (Exception ex) when (IsV2EndpointMissing(ex))
        {
            _logger.Warning($"V2 login endpoint not available, falling back to V1 for this session. Reason: {ex.Message}");
        }

        // Legacy V1 fallback only for transport-level failures (404/connection).
        LoginResponse? response = await _loginHandler.LoginAsync(username, password, cancellationToken);

        // The V1 handler neither starts auto-refresh nor throws on failure; it returns null
        // instead. Auto-refresh is therefore started here, and only after a non-null response.
        if (response != null && enableAutoRefresh)
        {
            StartAutoRefresh();
        }

        // A failed V1 login is reported as an exception, keeping the return value non-null.
        if (response == null)
        {
            throw new AuthenticationException("Login failed.");
        }

        return response;
    }

    /// <summary>
    /// Decides whether a failed V2 call should fall back to V1. Any ConnectionException counts, and
    /// BuildV2AuthException produces one for HTTP 500, so a V2 server error also triggers the
    /// fallback.
    /// </summary>
    private static bool IsV2EndpointMissing(Exception ex)
    {
        if (ex is ConnectionException) return true;

        var msg = ex.Message ?? string.Empty;
        // Matching is by substring. A 404 from BuildV2AuthException gives the message "...
        // Unexpected HTTP status 404.", which matches the first test, and so would any other
        // message that contains "404".
        return msg.Contains("404", StringComparison.Ordinal)
               || msg.Contains("Not Found", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("Unexpected HTTP status 404", StringComparison.OrdinalIgnoreCase);
    }

    private static LoginResponse MapClientLoginDtoToLoginResponse(ClientLoginDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        var client = new Client
        {
            Id = new ClientId((ulong)dto.Id),
            ParentId = new ClientId((ulong)dto.ParentId),
            ReadOnly = dto.ReadOnly,
            ForceChangePassword = dto.ForceChangePassword,
            FirstName = dto.FirstName,
            SecondName = dto.SecondName,
            ThirdName = dto.ThirdName,
            LastName = dto.LastName,
            UserName = dto.UserName,
            Phone = dto.Phone,
            Fax = dto.Fax,
            Mobile = dto.Mobile,
            Pob = dto.Pob,
            Country = dto.Country,
            City = dto.City,
            Email = dto.Email,
            Address = dto.Address
        };

        return new LoginResponse
        {
            Client = client,
            GmtOffset = dto.GmtOffset,
            ServerGmtOffset = dto.ServerGmtOffset,
            EnableNews = dto.EnableNews,
            SliderNewsContent = dto.SliderNewsContent,
            PrivateSliderNewsContent = dto.PrivateSliderNewsContent,
            IsTermsAccepted = dto.IsTermsAccepted,
            RequireChangePassword = dto.RequireChangePassword,
            LastLoginTime = dto.LastLoginTime,
            Token = dto.Token,
            TokenExpiry = dto.TokenExpiry,
            RefreshToken = dto.RefreshToken,
            CompanyName = dto.CompanyName,
            DecimalPlacesForAmountFormatting = dto.DecimalPlacesForAmountFormatting,
            ReQuoteTimeoutDuration = dto.ReQuoteTimeoutDuration,
            LastTickTime = dto.LastTickTime
        };
    }

    /// <summary>Performs logout and stops auto-refresh.</summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("Logout requested (V2-first)");

        // LogoutClientV2Async stops auto-refresh and rethrows only endpoint-missing failures.
        // Other server errors are logged there and never reach this catch.
        try
        {
            await LogoutClientV2Async(cancellationToken);
        }
        catch (Exception ex) when (IsV2EndpointMissing(ex))
        {
            _logger.Warning($"V2 logout endpoint not available, falling back to V1. Reason: {ex.Message}");
            // With both auto-refresh fields already nulled by the V2 attempt, this call only
            // writes the log line.
            StopAutoRefresh();
            await _loginHandler.LogoutAsync(cancellationToken);
        }
    }

    /// <summary>Refreshes the token if it is near expiry.</summary>
    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        return RefreshTokenAsync(cancellationToken, false);
    }

    /// <summary>
    /// Refreshes token. When forceRefresh is false, only refreshes near expiry.
    /// </summary>
    public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        // Shares the two-minute AutoRefreshBuffer with the background loop. A caller with
        // forceRefresh set skips this check and always reaches the network.
        if (!forceRefresh && !_tokenManager.IsTokenNearExpiry(AutoRefreshBuffer))
        {
            _logger.Info("Skipping token refresh: token is not near expiry");
            return false;
        }

        // 1) V2 client refresh-token first (refresh token only).
        try
        {
            // When it succeeds, the V2 call saves the tokens, sets the header and raises
            // TokenRefreshed itself, so returning true here avoids raising the event twice.
            var v2Refresh = await RefreshClientTokenV2Async(cancellationToken);
            if (v2Refresh != null && !string.IsNullOrWhiteSpace(v2Refresh.Token))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            // Unlike login, every V2 failure falls back here, including 401 and 403. A null
            // result, meaning no refresh token is stored, also falls through, and the V1 handler
            // then returns false for the same missing token.
            _logger.Warning($"V2 refresh-token failed, falling back to V1 refresh. Reason: {ex.Message}");
        }

        // 2) V1 fallback.
        bool refreshed = await _refreshTokenHandler.RefreshTokenAsync(cancellationToken, forceRefresh);

        if (refreshed)
        {
            // The V1 handler has already saved the new token in TokenManager, so the event payload
            // is read back from there.
            string? newToken = _tokenManager.GetAccessToken();
            if (!string.IsNullOrWhiteSpace(newToken) && TokenRefreshed != null)
            {
                // With several subscribers, invoking the delegate runs them in turn and returns
                // only the last one's task, so only that task is awaited. An exception from a
                // handler propagates to the caller.
                await TokenRefreshed(newToken);
            }
        }

        return refreshed;
    }

    /// <summary>Gets the current access token if valid.</summary>
    public string? GetCurrentAccessToken() => _tokenManager.GetAccessToken();

    /// <summary>Gets information about the current token.</summary>
    public TokenInfo? GetTokenInfo() => _tokenManager.GetCurrentTokenInfo();

    /// <summary>
    /// Event raised when token is refreshed.
    /// Subscribers should update their authentication headers.
    /// </summary>
    public event Func<string, Task>? TokenRefreshed;

    private void StartAutoRefresh()
    {
        // Keeps a single loop per instance. A completed or faulted task is replaced rather than
        // reused.
        if (_autoRefreshTask != null && !_autoRefreshTask.IsCompleted)
        {
            _logger.Info("Auto-refresh already running");
            return;
        }

        _autoRefreshCts = new CancellationTokenSource();
        var cancellationToken = _autoRefreshCts.Token;

        // Passing the token to Task.Run as well means a loop that is cancelled before it is
        // scheduled never starts.
        _autoRefreshTask = Task.Run(async () =>
        {
            _logger.Info($"Starting auto-refresh with interval: {AutoRefreshCheckInterval.TotalMinutes} minutes");

            // Cancellation during a refresh is usually swallowed inside RefreshTokenAsync, which
            // logs it and returns false. In that case this condition, not the catch below, ends
            // the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the check, so the first check happens one minute
                    // after the loop starts.
                    await Task.Delay(AutoRefreshCheckInterval, cancellationToken).ConfigureAwait(false);

                    if (_tokenManager.IsTokenNearExpiry(AutoRefreshBuffer))
                    {
                        _logger.Info("Token near expiry, attempting auto-refresh");
                        // Uses the loop's token, so StopAutoRefresh also cancels an in-flight
                        // refresh request.
                        var refreshSucceeded = await RefreshTokenAsync(cancellationToken, false).ConfigureAwait(false);
                        if (!refreshSucceeded)
                        {
                            _logger.Warning("Auto-refresh did not produce a new token");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Info("Auto-refresh cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error, such as an exception from a TokenRefreshed subscriber, is
                    // logged, and the loop goes on to the next interval.
                    _logger.Error("Error in auto-refresh loop", ex);
                }
            }
        }, _autoRefreshCts.Token);

        _logger.Info("Auto-refresh started");
    }

    private void StopAutoRefresh()
    {
        // Cancel is called before Dispose so that the running loop, which holds a copy of the
        // token, still sees the request to stop. Calling this again with both fields null is
        // harmless.
        if (_autoRefreshCts != null)
        {
            _autoRefreshCts.Cancel();
            _autoRefreshCts.Dispose();
            _autoRefreshCts = null;
        }

        if (_autoRefreshTask != null)
        {
            // Fire-and-forget - we don't need to wait for the task to complete
            // but we should log if it fails
            _ = _autoRefreshTask.ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    _logger.Warning("Auto-refresh task failed during shutdown", task.Exception);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
            // Cleared at once, without waiting, so a later StartAutoRefresh creates a fresh loop
            // instead of finding this one still running.
            _autoRefreshTask = null;
        }

        _logger.Info("Auto-refresh stopped");
    }

    public async Task<ClientLoginDto> LoginClientV2Async(
        string username,
        string password,
        bool rememberMe = false,
        bool enableAutoRefresh = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new ArgumentException("Username cannot be empty.", nameof(username));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Password cannot be empty.", nameof(password));
        }

        // "N" formatting gives 32 hex digits. The first 12 tag the log lines of this one call so
        // that its start and outcome can be matched up.
        var operationId = Guid.NewGuid().ToString("N")[..12];
        const string endpoint = "/api/v2/client/Auth/Login";

        _logger.Info($"[{operationId}] V2 client login request started. User={username}, Endpoint={endpoint}");

        var request = new ClientLoginRequest
        {
            Username = username,
            Password = password,
            RememberMe = rememberMe
        };

        // The result carries the status code, the deserialized data and the raw body, and the
        // branches below read all three.
        var result = await _apiClient.PostWithStatusAsync<ClientLoginRequest, ClientLoginDto>(
            endpoint,
            request,
            cancellationToken);

        if (result.IsSuccessStatusCode)
        {
            // A 2xx response with no token is thrown as AuthenticationException, which LoginAsync
            // rethrows, so this case never reaches V1.
            if (result.Data == null || string.IsNullOrWhiteSpace(result.Data.Token))
            {
                _logger.Warning($"[{operationId}] V2 client login succeeded but payload missing a token.");
                throw new AuthenticationException("Login failed: No authentication token returned.");
            }

            // Tokens are stored before the header is set. This makes IsAuthenticated and the
            // refresh loop see the new session by the time the method returns.
            _tokenManager.SaveTokens(
                result.Data.Token,
                result.Data.RefreshToken,
                result.Data.TokenExpiry);

            _apiClient.SetAuthToken(result.Data.Token);
            _logger.Info($"[{operationId}] V2 client login succeeded. ClientId={result.Data.Id}, User={result.Data.UserName}");

            if (enableAutoRefresh)
            {
                StartAutoRefresh();
            }

            return result.Data;
        }

        // Ensure stale auth/session is cleared on failed login.
        _tokenManager.ClearTokens();
        try { _apiClient.ClearAuthToken(); } catch { /* no-op */ }

        // The outcome depends on the status. 400 gives ValidationException and 401 or 403 give
        // AuthenticationException, which LoginAsync rethrows. 500 gives ConnectionException and
        // 404 gives a "status 404" message, and both make LoginAsync fall back to V1.
        throw BuildV2AuthException(result.StatusCode, "V2 client login failed.", endpoint, operationId, result.RawContent);
    }

    public async Task LogoutClientV2Async(CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString("N")[..12];
        const string endpoint = "/api/v2/client/Auth/logout";

        _logger.Info($"[{operationId}] V2 client logout request started. Endpoint={endpoint}");

        // Stopped before the server call so that a background refresh cannot renew the session
        // while it is being ended.
        StopAutoRefresh();

        var fallingBackToV1 = false;
        try
        {
            await _apiClient.PostAsync<object, object>(endpoint, new { }, cancellationToken);
            _logger.Info($"[{operationId}] V2 client logout succeeded.");
        }
        catch (ObjectDisposedException ex)
        {
            _logger.Warning($"[{operationId}] REST client disposed during V2 logout; treating as already logged out.", ex);
        }
        catch (Exception ex) when (IsV2EndpointMissing(ex))
        {
            // A failure that marks the V2 endpoint missing (see IsV2EndpointMissing) is passed on,
            // so LogoutAsync falls back to the V1 logout, which needs the session and clears it.
            fallingBackToV1 = true;
            // The flag keeps the finally block from clearing the tokens the V1 logout still has to
            // send.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning($"[{operationId}] V2 client logout call failed; clearing local session anyway.", ex);
        }
        finally
        {
            // Local tokens are cleared whatever the server call did, except when the V1 fallback
            // is still to log out with them; other failed server calls do not throw on this path.
            if (!fallingBackToV1)
            {
                _tokenManager.ClearTokens();

                try
                {
                    _apiClient.ClearAuthToken();
                }
                catch (Exception ex)
                {
                    _logger.Warning($"[{operationId}] Failed to clear auth token after logout.", ex);
                }
            }
        }
    }

    public async Task<ClientRefreshTokenResponseDto?> RefreshClientTokenV2Async(CancellationToken cancellationToken = default)
    {
        // Returns null rather than throwing when nothing is stored, so RefreshTokenAsync treats it
        // as no result and moves on to V1.
        var refreshToken = _tokenManager.GetRefreshToken();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            _logger.Warning("V2 client refresh-token requested but no refresh token is available.");
            return null;
        }

        return await RefreshClientTokenV2Async(refreshToken, cancellationToken);
    }

    public async Task<ClientRefreshTokenResponseDto?> RefreshClientTokenV2Async(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        // An empty value passed in directly is a caller error and throws, unlike the stored-token
        // overload above.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new ArgumentException("Refresh token cannot be empty.", nameof(refreshToken));
        }

        var operationId = Guid.NewGuid().ToString("N")[..12];
        const string endpoint = "/api/v2/client/Auth/refresh-token";

        _logger.Info($"[{operationId}] V2 client refresh-token request started. Endpoint={endpoint}");

        var request = new ClientRefreshTokenRequest
        {
            RefreshToken = refreshToken
        };

        var result = await _apiClient.PostWithStatusAsync<ClientRefreshTokenRequest, ClientRefreshTokenResponseDto>(
            endpoint,
            request,
            cancellationToken);

        if (result.IsSuccessStatusCode)
        {
            if (result.Data == null || string.IsNullOrWhiteSpace(result.Data.Token))
            {
                _logger.Warning($"[{operationId}] V2 refresh-token success but no token returned.");
                throw new AuthenticationException("Refresh failed: empty payload.");
            }

            _tokenManager.SaveTokens(
                result.Data.Token,
                result.Data.RefreshToken,
                result.Data.TokenExpiry);

            _apiClient.SetAuthToken(result.Data.Token);
            _logger.Info($"[{operationId}] V2 client refresh-token succeeded.");

            // The event is raised only after the new token is stored and set on the client, so
            // subscribers can rely on both.
            if (TokenRefreshed != null)
            {
                await TokenRefreshed(result.Data.Token);
            }

            return result.Data;
        }

        throw BuildV2AuthException(result.StatusCode, "V2 client refresh-token failed.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each caller writes throw and the compiler
    /// treats that path as ending. The raw body is logged for 400 and server errors, but not for
    /// 401 or 403.
    /// </summary>
    private Exception BuildV2AuthException(HttpStatusCode statusCode, string message, string endpoint, string operationId, string rawContent)
    {
        // Used for the log line only, for example "[id] V2 client login failed.
        // Endpoint=/api/v2/client/Auth/Login, Status=401(Unauthorized)". The thrown exception
        // carries just the shorter message.
        var code = $"[{operationId}] {message} Endpoint={endpoint}, Status={(int)statusCode}({statusCode})";

        switch (statusCode)
        {
            case HttpStatusCode.BadRequest:
                _logger.Warning($"{code}, Body={TrimRaw(rawContent)}");
                return new ValidationException($"{message} Validation failed (HTTP 400).");
            case HttpStatusCode.Unauthorized:
                _logger.Warning(code);
                return new AuthenticationException($"{message} Invalid credentials or expired session (HTTP 401).");
            case HttpStatusCode.Forbidden:
                _logger.Warning(code);
                return new AuthenticationException($"{message} Access denied (HTTP 403).");
            case HttpStatusCode.InternalServerError:
                _logger.Error($"{code}, Body={TrimRaw(rawContent)}");
                return new ConnectionException($"{message} Internal server error (HTTP 500).");
            default:
                _logger.Error($"{code}, Body={TrimRaw(rawContent)}");
                // Other statuses, including 404, become BriveTraException, whose message contains
                // "Unexpected HTTP status 404" and so matches the fallback test.
                return new BriveTraException($"{message} Unexpected HTTP status {(int)statusCode}.");
        }
    }

    private static string TrimRaw(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return "<empty>";
        }

        // Caps logged bodies. For example, a 3000-character body is logged as its first 1024
        // characters plus "...", which is 1027 in all.
        return content.Length <= 1024 ? content : content[..1024] + "...";
    }
}
