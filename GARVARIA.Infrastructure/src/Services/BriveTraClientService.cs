using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using BriveTra.Client.TradeClient;
using BriveTra.Client.Facades;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Trading.Symbols;

namespace GARVARIA.Infrastructure.Services;

// GARVARIA.Infrastructure.Journal (the journal logs) would otherwise hide the facade here.
using Journal = GARVARIA.Application.Journal.Journal;

/// <summary>
/// Process-wide singleton owning the current BriveTraClient; every change to Client or _disposed
/// that affects creation is done under Lock.
/// </summary>
public class BriveTraClientService : IDisposable
{
    private static BriveTraClientService? _instance;
    private static readonly object Lock = new();

    // Store handler references so that they can be unsubscribed when the client is disposed
    private Action<string?>? _accessTokenRefreshedHandler;
    private BriveTraClient? _accessTokenRefreshedSubscribedTo;

    private string _currentBaseUrl = string.Empty;

    private EventHandler<ConnectionFailedEventArgs>? _connectionFailedHandler;
    private EventHandler<ConnectionRestoredEventArgs>? _connectionRestoredHandler;
    private EventHandler<ConnectionStateChangedEventArgs>? _connectionStateHandler;
    private bool _disposed;

    private EventHandler<ConnectionHealthStatus>? _healthStatusHandler;

    private BriveTraClientService()
    {
    }

    public static BriveTraClientService Instance
    {
        get
        {
            // Double-checked lock so only one instance is created even when first accessed from
            // several threads.
            if (_instance == null)
                lock (Lock)
                {
                    if (_instance == null) _instance = new BriveTraClientService();
                }

            return _instance;
        }
    }

    public BriveTraClient? Client { get; private set; }

    public bool IsInitialized => Client != null && !_disposed;
    public bool IsConnectedAndAuthenticated => Client?.IsAuthenticated ?? false;
    public string CurrentBaseUrl => _currentBaseUrl;

    /// <summary>
    /// The user name the current session signed in with; null before login.
    /// </summary>
    public string? CurrentSessionIdentity => Client?.Session?.Username;

    public void Dispose()
    {
        // Checked outside the lock, so two concurrent calls can both enter; the lock then
        // serialises them and Client is null on the second pass.
        if (_disposed) return;

        lock (Lock)
        {
            try
            {
                // Handlers are removed before the client is disposed so no callback reaches a
                // disposed client.
                UnsubscribeConnectionEvents(ConnectionIntegrationService.Instance);
                DetachAccessTokenRefreshHandler();
            }
            catch
            {
            }

            if (Client != null)
                try
                {
                    Client.Dispose();
                    Client = null;
                    ClientDisposed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // Client is cleared even when Dispose throws, so the service never keeps a
                    // half-disposed client, but ClientDisposed is then not raised.
                    Client = null;
                }

            _disposed = true;
        }
    }

    public bool Initialize(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        lock (Lock)
        {
            // The previous client is only dropped here, not disposed; callers replacing a live
            // client go through ReinitializeAsync, which disposes it first.
            if (Client != null) Client = null;

            try
            {
                // Reset before building so IsInitialized becomes true once Client is set.
                _disposed = false;

                _currentBaseUrl = baseUrl;

                Client = ClientBuilder.CreateDefault()
                    .WithBaseUrl(baseUrl)
                    .WithLogging(true)
                    .WithAutoReconnect(true)
                    .Build();
                // The token-refresh handler must be attached to each new client, because the old
                // subscription belonged to the client just replaced.
                AttachAccessTokenRefreshHandler(Client);

                ClientInitialized?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch (Exception ex)
            {
                Client = null;
                // A failed build leaves the service marked disposed, so LoginAsync will try to
                // reinitialise next time.
                _disposed = true;
                return false;
            }
        }
    }

    public async Task<bool> ReinitializeAsync(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        BriveTraClient? oldClient = null;

        lock (Lock)
        {
            if (Client != null)
            {
                // Store reference to old client
                oldClient = Client;

                // Set to null immediately so Initialize() creates a new one
                Client = null;
                // Setting this under the lock makes LoginAsync and IsInitialized treat the service
                // as unusable until Initialize completes.
                _disposed = true; // Mark as disposed
            }
        }

        // Dispose old client
        if (oldClient != null)
            try
            {
                // Detach the access-token-refreshed handler BEFORE disposing the client,
                // so the old client no longer holds a reference to this service.
                DetachAccessTokenRefreshHandler();

                // Disposal runs on a pool thread so a slow shutdown of the old client does not
                // block the caller, such as the UI thread.
                await Task.Run(() => oldClient.Dispose());

                Journal.Add(JournalSource.System, "🔨 Building NEW client with URL: " + baseUrl);
                // The cached authorization header belongs to the old server and must not be sent
                // to the new one.
                RequestsApiService.Reset();
            }
            catch (Exception ex)
            {
            }

        // Clear cached symbols left over from the old server
        try
        {
            // Symbols are cleared even when there was no old client, so a first initialisation
            // also starts from an empty cache.
            SymbolRepository.Instance.Clear();
            SymbolParametersCache.Instance.Clear();
        }
        catch (Exception ex)
        {
        }

        // Now create and initialize new client
        return Initialize(baseUrl);
    }

    public async Task<LoginResponse> LoginAsync(
        string username,
        string password,
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        // A missing or disposed client is rebuilt with the given URL; an existing client keeps its
        // current URL, and baseUrl is then ignored.
        if (Client == null || _disposed)
        {
            var reinitSuccess = await ReinitializeAsync(baseUrl);
            if (!reinitSuccess || Client == null)
                throw new InvalidOperationException("Failed to initialize client before login");
        }

        try
        {
            if (Client == null)
                throw new InvalidOperationException("Client is null after initialization");

            // The REST calls of RequestsApiService (candles, parameters) go to the client's server.
            RequestsApiService.SetBaseUrl(_currentBaseUrl);

            var response = await Client.LoginAsync(username, password, cancellationToken);

            if (response == null)
                throw new InvalidOperationException("Login response is null");

            // A response without client data or token is treated as a failed login even if the
            // server call itself succeeded.
            if (response.Client == null)
                throw new InvalidOperationException(
                    "Login response.Client is null - server may have returned invalid data");

            if (string.IsNullOrEmpty(response.Token))
                throw new InvalidOperationException("Login response.Token is null or empty");

            // Initialize connection monitoring after successful login
            InitializeConnectionMonitoring();

            LoginSuccessful?.Invoke(this, response);
            return response;
        }
        catch (Exception ex)
        {
            // Exceptions are rethrown unchanged so the caller sees the original failure and
            // LoginSuccessful is not raised.
            throw;
        }
    }

    /// <summary>
    /// Rebinds the connection monitor to the current client; any failure is swallowed so login
    /// still succeeds without monitoring.
    /// </summary>
    private void InitializeConnectionMonitoring()
    {
        try
        {
            if (Client == null) return;

            var connectionService = ConnectionIntegrationService.Instance;

            // Unsubscribe from old events first (if any)
            UnsubscribeConnectionEvents(connectionService);

            // Initialize with client
            connectionService.Initialize(Client);

            // Create NEW event handlers
            _connectionStateHandler = (sender, args) =>
            {
                Journal.Add(JournalSource.General, $"📡 {args.ConnectionName}: {args.PreviousState} → {args.NewState}");
            };

            _healthStatusHandler = (sender, status) =>
            {
                Journal.Add(JournalSource.General, "📊 Connection Status: " + status.GetHealthDescription());
            };

            _connectionRestoredHandler = (sender, args) =>
            {
                Journal.Add(JournalSource.General,
                    $"✅ Connection restored: {args.ConnectionName} (after {args.ReconnectAttemptsNeeded} attempts)");
            };

            _connectionFailedHandler = (sender, args) =>
            {
                Journal.Add(JournalSource.General,
                    $"❌ Connection failed: {args.ConnectionName} (after {args.AttemptsMade} attempts)");
            };

            // Subscribe to events
            connectionService.ConnectionStateChanged += _connectionStateHandler;
            connectionService.HealthStatusChanged += _healthStatusHandler;
            connectionService.ConnectionRestored += _connectionRestoredHandler;
            connectionService.ConnectionFailed += _connectionFailedHandler;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Removing a handler that was never added does nothing, so this can be called before any
    /// monitoring was set up.
    /// </summary>
    private void UnsubscribeConnectionEvents(ConnectionIntegrationService connectionService)
    {
        // Unsubscribe from all events safely
        if (_connectionStateHandler != null)
            connectionService.ConnectionStateChanged -= _connectionStateHandler;

        if (_healthStatusHandler != null)
            connectionService.HealthStatusChanged -= _healthStatusHandler;

        if (_connectionRestoredHandler != null)
            connectionService.ConnectionRestored -= _connectionRestoredHandler;

        if (_connectionFailedHandler != null)
            connectionService.ConnectionFailed -= _connectionFailedHandler;
    }

    /// <summary>
    /// Subscribes to <see cref="BriveTraClient.AccessTokenRefreshed" /> so that the
    /// cached authorization header used by <see cref="RequestsApiService" /> and the
    /// locally persisted login data (<see cref="AuthenticationService" />) always
    /// reflect the most recent access token issued by the server.
    /// </summary>
    private void AttachAccessTokenRefreshHandler(BriveTraClient client)
    {
        // Only one subscription is kept at a time; detaching first prevents a handler staying on a
        // replaced client.
        DetachAccessTokenRefreshHandler();

        _accessTokenRefreshedHandler = newToken =>
        {
            // Empty tokens are ignored so a bad refresh never overwrites the stored header.
            if (string.IsNullOrWhiteSpace(newToken))
                return;

            try
            {
                // 1) Update the cached header immediately so the very next request uses the fresh token.
                RequestsApiService.SetAuthorizationToken(newToken);

                // 2) Persist the refreshed token into AuthenticationService, keeping the
                //    existing refresh token and expiry.
                var authService = AuthenticationService.Instance;
                var existing = authService.GetLoginData();
                // When no login data is stored nothing is persisted, but the header above has
                // already been updated.
                if (existing != null)
                    authService.UpdateToken(new LoginResponse
                    {
                        Token = newToken,
                        RefreshToken = existing.RefreshToken,
                        TokenExpiry = existing.TokenExpiry
                    });
            }
            catch (Exception ex)
            {
            }
        };

        client.AccessTokenRefreshed += _accessTokenRefreshedHandler;
        _accessTokenRefreshedSubscribedTo = client;
    }

    private void DetachAccessTokenRefreshHandler()
    {
        // The handler is removed from the client it was added to, which may differ from the
        // current Client.
        if (_accessTokenRefreshedSubscribedTo != null && _accessTokenRefreshedHandler != null)
            try
            {
                _accessTokenRefreshedSubscribedTo.AccessTokenRefreshed -= _accessTokenRefreshedHandler;
            }
            catch
            {
            }

        _accessTokenRefreshedHandler = null;
        _accessTokenRefreshedSubscribedTo = null;
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // An unauthenticated client is left alone: no cleanup runs and LogoutSuccessful is not
        // raised.
        if (Client == null || !Client.IsAuthenticated)
            return;

        try
        {
            UnsubscribeConnectionEvents(ConnectionIntegrationService.Instance);
            DetachAccessTokenRefreshHandler();

            // Skip full cleanup when re-logging in
            var isReLogging = AuthenticationService.Instance.IsReLogging;

            // During a re-login the symbol caches and subscriptions are kept so the new session
            // can reuse them.
            if (!isReLogging)
            {
                // Unmark and unsubscribe from all symbols before logout
                await TryClearMarketDataSubscriptionsAsync().ConfigureAwait(false);

                // Clear cached symbols from the previous server
                try
                {
                    BriveTra.Trading.Symbols.SymbolRepository.Instance.Clear();
                }
                catch
                {
                }

                try
                {
                    BriveTra.Trading.Symbols.SymbolParametersCache.Instance.Clear();
                }
                catch
                {
                }
            }

            // Reset connection monitoring (reset counters, clear state)
            ConnectionIntegrationService.Instance.Reset();

            // Also clear the cached authorization header so subsequent (pre-login) requests
            // to a new server — e.g. when switching servers — don't reuse a stale token.
            RequestsApiService.Reset();
        }
        catch
        {
        }

        // Runs outside the try, so a server logout failure propagates and local logout and
        // LogoutSuccessful are skipped.
        await Client.LogoutAsync(cancellationToken);
        AuthenticationService.Instance.Logout();

        LogoutSuccessful?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Best-effort cleanup of market-data subscriptions held by the client facade so
    /// that logging out / switching servers does not leave stale subscriptions behind.
    /// Unmarks open-position symbols, then unsubscribes every known symbol.
    /// Safe to call when there are no subscriptions and never throws.
    /// </summary>
    private async Task TryClearMarketDataSubscriptionsAsync()
    {
        // Every step is wrapped so a failure in one cleanup step never stops the logout.
        try
        {
            var md = Client?.MarketData;
            if (md == null) return;

            var signalRSubs = md.GetSignalRSubscribedSymbols()?.ToList() ?? new List<SymbolId>();
            var openPositions = md.GetOpenPositionSymbols()?.ToList() ?? new List<SymbolId>();

            // Symbols are unmarked as open positions before unsubscribing.
            if (openPositions.Count > 0)
                md.UnmarkSymbolsAsOpenPosition(openPositions);

            // Union of both registries — an active subscription may exist without being
            // flagged as an open position and vice versa.
            var allIds = signalRSubs.Concat(openPositions).Distinct().ToList();
            if (allIds.Count == 0)
                return;

            // Explicit SignalR unsubscribe first, so the server drops the subscriptions.
            try
            {
                // The server-side unsubscribe is attempted once for the whole set; the local loop
                // below still runs if it fails.
                await md.UnsubscribeFromSymbolsViaSignalRAsync(allIds).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
            }

            // Also unregister from the local registry.
            foreach (var id in allIds)
            {
                try
                {
                    md.UnsubscribeFromSymbol(id);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    public async Task SwitchAccountAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        // Fails fast rather than reinitialising, since switching needs an existing session.
        if (Client == null || _disposed)
            throw new InvalidOperationException("Client not initialized");

        await Client.SwitchAccountAsync(accountId, cancellationToken);
    }

    public async Task ReconnectAsync(CancellationToken cancellationToken = default)
    {
        if (Client == null || _disposed)
            throw new InvalidOperationException("Client not initialized");

        await Client.ReconnectAsync(cancellationToken);
    }

    /// <summary>
    /// Disposes and drops the singleton so the next Instance access builds a fresh one with no
    /// client.
    /// </summary>
    public static void Reset()
    {
        lock (Lock)
        {
            _instance?.Dispose();
            _instance = null;
        }
    }


    // أحداث إضافية للمساعدة في التتبع
    public event EventHandler? ClientInitialized;
    public event EventHandler? ClientDisposed;
    public event EventHandler<LoginResponse>? LoginSuccessful;
    public event EventHandler? LogoutSuccessful;
}
