/*
 * Puts the shared ConnectionMonitorService behind one entry point, so callers can register
 * connections, reconnect, sever links and read health from a single place. The health properties
 * and event accessors pass straight through to the monitor. Initialize registers the SignalR
 * market-data hub adapter and then starts monitoring; WebSocket adapters can be added through a
 * separate call. Every adapter created here is also kept in a local list, which DisconnectAllAsync
 * severs and Reset and Dispose release. A disposed flag turns most operations into no-ops, and an
 * initialized flag blocks a second Initialize until Stop or Reset clears it.
 */
using BriveTra.Core.Interfaces.Connections;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services.Adapters;
using BriveTra.Client.TradeClient;
using BriveTra.Infrastructure.WebSocket;
using BriveTra.Infrastructure.SignalR;

namespace GARVARIA.Infrastructure.Services;

// GARVARIA.Infrastructure.Journal (the journal logs) would otherwise hide the facade here.
using Journal = GARVARIA.Application.Journal.Journal;

/// <summary>
/// Centralized service for integrating connection monitoring into the application.
/// Use this service to register connections and handle connection events.
/// </summary>
public sealed class ConnectionIntegrationService : IDisposable
{
    /// <summary>
    /// Built lazily by Instance; the null check is repeated inside the lock with ??=, so two
    /// threads that both see null still create only one instance.
    /// </summary>
    private static ConnectionIntegrationService? _instance;
    private static readonly object Lock = new();
    /// <summary>
    /// Taken from ConnectionMonitorService.Instance, so the state and events seen here are the same
    /// ones every other user of that monitor sees.
    /// </summary>
    private readonly ConnectionMonitorService _monitor;
    /// <summary>
    /// Holds each adapter registered through this class; these are the only connections
    /// DisconnectAllAsync, Reset and Dispose act on.
    /// </summary>
    private readonly List<IDisposable> _adapters = new();
    private bool _disposed;
    /// <summary>
    /// Set only after StartMonitoring returns; Stop and Reset clear it so Initialize can run again.
    /// </summary>
    private bool _isInitialized;

    private ConnectionIntegrationService()
    {
        _monitor = ConnectionMonitorService.Instance;
    }

    public static ConnectionIntegrationService Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (Lock)
                {
                    _instance ??= new ConnectionIntegrationService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Each of these reads the monitor at call time; nothing is cached here.
    /// </summary>
    public ConnectionHealthStatus HealthStatus => _monitor.OverallHealth;
    public bool IsMonitoring => _monitor.IsMonitoring;
    public IReadOnlyCollection<IConnectionMonitorable> Connections => _monitor.Connections;
    public IReadOnlyCollection<IConnectionMonitorable> ConnectedConnections => _monitor.ConnectedConnections;
    public IReadOnlyCollection<IConnectionMonitorable> DisconnectedConnections => _monitor.DisconnectedConnections;

    /// <summary>
    /// Handlers are added to and removed from the monitor's own event, so unsubscribing here
    /// detaches them from the monitor.
    /// </summary>
    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged
    {
        add => _monitor.ConnectionStateChanged += value;
        remove => _monitor.ConnectionStateChanged -= value;
    }

    public event EventHandler<ConnectionHealthStatus>? HealthStatusChanged
    {
        add => _monitor.HealthStatusChanged += value;
        remove => _monitor.HealthStatusChanged -= value;
    }

    public event EventHandler<ConnectionFailedEventArgs>? ConnectionFailed
    {
        add => _monitor.ConnectionFailed += value;
        remove => _monitor.ConnectionFailed -= value;
    }

    public event EventHandler<ConnectionReconnectingEventArgs>? ConnectionReconnecting
    {
        add => _monitor.ConnectionReconnecting += value;
        remove => _monitor.ConnectionReconnecting -= value;
    }

    public event EventHandler<ConnectionRestoredEventArgs>? ConnectionRestored
    {
        add => _monitor.ConnectionRestored += value;
        remove => _monitor.ConnectionRestored -= value;
    }

    /// <summary>
    /// A failure inside RegisterMarketDataHub is caught there, so monitoring still starts without
    /// the hub; only an exception from StartMonitoring leaves the flag false and lets a later call
    /// retry.
    /// </summary>
    public void Initialize(BriveTraClient client)
    {
        if (_disposed) return;
        if (_isInitialized)
        {
            Journal.Add(JournalSource.System,"⚠️ Connection monitoring already initialized");
            return;
        }

        Journal.Add(JournalSource.System,"🔌 Initializing connection monitoring service...");

        try
        {
            RegisterMarketDataHub();
            _monitor.StartMonitoring();

            _isInitialized = true;
            Journal.Add(JournalSource.System,$"✅ Connection monitoring started - Status: {HealthStatus.GetHealthDescription()}");
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.System,$"❌ Failed to initialize connection monitoring: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers MarketDataHubManager - this is our PRIMARY connection (SignalR)
    /// For pattern B (Client → SignalR only), we only monitor SignalR
    /// Broker WebSocket is NOT monitored - it's an external service
    /// </summary>
    private void RegisterMarketDataHub()
    {
        try
        {
            // The adapter is added to the list before it is registered, so if RegisterConnection
            // throws, DisconnectAllAsync and Dispose still reach it.
            var hubAdapter = new MarketDataHubManagerAdapter(BriveTra.Infrastructure.SignalR.MarketDataHubManager.Instance);
            _adapters.Add(hubAdapter);
            _monitor.RegisterConnection(hubAdapter);
            Journal.Add(JournalSource.System,$"✅ Registered: {hubAdapter.ConnectionName}");
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.System,$"⚠️ Failed to register MarketDataHub: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers a WebSocketClient for monitoring.
    /// Not called by Initialize: for pattern B (Client → SignalR only)
    /// only SignalR is monitored.
    /// </summary>
    public void RegisterWebSocketClient(WebSocketClient webSocket, string connectionId, string connectionName)
    {
        if (_disposed) return;

        try
        {
            // Disable auto-reconnect to prevent conflicts with manual reconnection
            webSocket.DisableAutoReconnect();

            // Wrap the WebSocketClient in a monitorable adapter
            var wsAdapter = new WebSocketClientAdapter(webSocket, connectionId, connectionName);
            _adapters.Add(wsAdapter);

            // Register through ConnectionMonitorService
            _monitor.RegisterConnection(wsAdapter);
            Journal.Add(JournalSource.System,$"✅ Registered: {connectionName}");
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.System,$"⚠️ Failed to register WebSocket {connectionName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false without calling the monitor once disposed; otherwise returns the monitor's
    /// result for that id.
    /// </summary>
    public async Task<bool> ReconnectAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        if (_disposed) return false;
        Journal.Add(JournalSource.System,$"🔄 Manual reconnect requested for: {connectionId}");
        return await _monitor.ReconnectAsync(connectionId, cancellationToken);
    }

    public async Task ReconnectAllAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        Journal.Add(JournalSource.System,$"🔄 Reconnecting all connections...");
        await _monitor.ReconnectAllAsync(cancellationToken);
    }

    /// <summary>
    /// Zombie-aware force reconnect of EVERY backend connection (all feeds incl. SignalR).
    /// Restarts monitoring if it was stopped (e.g. after a "disconnect all").
    /// </summary>
    public async Task ForceReconnectAllAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;

        Journal.Add(JournalSource.System, $"🔁 Force reconnecting all connections (zombie-aware)…");
        // A failure to restart monitoring is swallowed, so the forced reconnect below is still
        // attempted.
        if (!_monitor.IsMonitoring)
        {
            try { _monitor.StartMonitoring(); } catch { }
        }
        await _monitor.ForceReconnectAllAsync(cancellationToken);
    }

    /// <summary>
    /// HARD SEVER every live backend connection (SignalR tick hub + broker WebSocket + the
    /// monitor's own polling/adapters). Stops monitoring first so nothing auto-revives the
    /// links, then tears them all down so the app stops streaming. "Connect" (ForceReconnectAllAsync)
    /// restarts monitoring and brings everything back.
    /// </summary>
    public async Task DisconnectAllAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;

        Journal.Add(JournalSource.System, $"🛑 Disconnect requested — stopping all live connections");

        try { _monitor.StopMonitoring(); } catch { }

        // Adapters that don't implement IConnectionDisconnectable are skipped. A synchronous throw
        // from DisconnectAsync becomes a completed task, and ToList starts every call before any
        // is awaited, so the severs run concurrently.
        var severs = _adapters
            .OfType<IConnectionDisconnectable>()
            .Select(a =>
            {
                try { return a.DisconnectAsync(cancellationToken); }
                catch { return Task.CompletedTask; }
            })
            .ToList();

        if (severs.Count > 0)
        {
            // WhenAll waits for every task and then throws if any faulted; catching here keeps one
            // failed sever from aborting the rest of the method.
            try { await Task.WhenAll(severs).ConfigureAwait(false); }
            catch { /* best-effort per connection */ }
        }

        // Logged even when some connections failed to close.
        Journal.Add(JournalSource.System, $"🛑 All live connections severed");
    }

    public ConnectionStatusSummary GetStatusSummary()
    {
        return _monitor.GetStatusSummary();
    }

    public void ForceHealthCheck()
    {
        // Does nothing before Initialize has succeeded or after Dispose.
        if (_disposed || !_isInitialized) return;
        Journal.Add(JournalSource.System,$"🔍 Force health check triggered");
        var snapshot = GetStatusSummary();
        // The loop only reads each connection's State from the summary and discards it; nothing
        // here changes any state.
        foreach (var conn in snapshot.Connections.Values)
        {
            var _ = conn.State;
        }
    }

    /// <summary>
    /// The adapters stay in the list and are not disposed; only Reset and Dispose release them.
    /// </summary>
    public void Stop()
    {
        if (_disposed) return;
        Journal.Add(JournalSource.System,$"🔌 Connection monitoring stopped");
        _monitor.StopMonitoring();
        _isInitialized = false;
    }
    
    /// <summary>
    /// Unlike Stop, this also disposes and clears the adapters. It does not check or set _disposed,
    /// so the instance stays usable and Initialize can build a fresh hub adapter afterwards.
    /// </summary>
    public void Reset()
    {
        Journal.Add(JournalSource.System,$"🔄 Resetting connection monitoring for re-login");
        _monitor.StopMonitoring();
        
        // Dispose adapters
        foreach (var adapter in _adapters)
        {
            // One adapter's Dispose failure is swallowed so the remaining adapters are still
            // released.
            try
            {
                adapter.Dispose();
            }
            catch { }
        }
        _adapters.Clear();
        
        // Reset initialization flag
        _isInitialized = false;
    }

    /// <summary>
    /// Repeat calls return at once. _disposed is set before the adapters are released, so most
    /// public methods become no-ops afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Journal.Add(JournalSource.System,$"🔌 Connection monitoring service disposed");

        foreach (var adapter in _adapters)
        {
            try { adapter.Dispose(); } catch { }
        }
        _adapters.Clear();
    }
}

/// <summary>
/// Helpers that turn a ConnectionHealthStatus into log text and into yes/no checks.
/// </summary>
public static class ConnectionIntegrationExtensions
{
    /// <summary>
    /// Any value outside the five named statuses maps to "Unknown status".
    /// </summary>
    public static string GetHealthDescription(this ConnectionHealthStatus status) => status switch
    {
        ConnectionHealthStatus.Healthy => "All systems operational",
        ConnectionHealthStatus.Degraded => "Some services degraded",
        ConnectionHealthStatus.Impaired => "Critical services impaired",
        ConnectionHealthStatus.Critical => "Connection critical failure",
        ConnectionHealthStatus.Offline => "Connection monitoring offline",
        _ => "Unknown status"
    };

    /// <summary>
    /// Only Healthy and Degraded count as functional; Impaired, Critical, Offline and unknown
    /// values return false.
    /// </summary>
    public static bool IsFunctional(this ConnectionHealthStatus status)
    {
        return status == ConnectionHealthStatus.Healthy ||
               status == ConnectionHealthStatus.Degraded;
    }

    /// <summary>
    /// Impaired and Critical return true. Offline is neither functional nor flagged for user
    /// action, so both helpers return false for it.
    /// </summary>
    public static bool RequiresUserAction(this ConnectionHealthStatus status)
    {
        return status == ConnectionHealthStatus.Critical ||
               status == ConnectionHealthStatus.Impaired;
    }
}
