using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Infrastructure.SignalR;

namespace GARVARIA.Infrastructure.Services.Adapters;

/// <summary>
///     Adapter that wraps MarketDataHubManager to implement IConnectionMonitorable
/// </summary>
public sealed class MarketDataHubManagerAdapter : IConnectionMonitorable, IConnectionDisconnectable, IDisposable
{
    /// <summary>
    /// Adapter only listens to the hub; StopAsync and StartAsync are used, but the hub is not
    /// disposed here.
    /// </summary>
    private readonly MarketDataHubManager _hubManager;
    private int _currentReconnectAttempts;
    private EnConnectionState _lastKnownState;

    public MarketDataHubManagerAdapter(MarketDataHubManager hubManager)
    {
        _hubManager = hubManager ?? throw new ArgumentNullException(nameof(hubManager));
        // Seeds the last state so a first event repeating the current state is not forwarded.
        _lastKnownState = _hubManager.State;
        _currentReconnectAttempts = 0;

        // Subscribe to hub state changes
        _hubManager.StateChanged += OnHubStateChanged;
    }

    /// <summary>
    /// Gracefully stops this adapter's market data hub connection.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _hubManager.StopAsync(cancellationToken);
        }
        catch
        {
        }
    }

    public string ConnectionId => "MarketDataHubManager";
    public string ConnectionName => "Market Data Hub";
    public int Priority => 100;
    public bool IsEssential => true;
    public bool SupportsAutoReconnect => true;
    /// <summary>
    /// The counter is written by the monitor through the setter; this class only resets it on
    /// reconnect.
    /// </summary>
    public int MaxReconnectAttempts => 10;

    public int CurrentReconnectAttempts
    {
        get => _currentReconnectAttempts;
        set => _currentReconnectAttempts = value;
    }

    public EnConnectionState State => _hubManager.State;

    /// <summary>
    ///     Reconnects the market data hub.
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Stop existing connection
            try
            {
                // A failed stop must not block the restart, so its errors are dropped.
                await _hubManager.StopAsync(cancellationToken);
            }
            catch
            {
                // Ignore errors during stop
            }

            // Start new connection
            return await _hubManager.StartAsync(cancellationToken);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     Disposes the adapter and unsubscribes from events
    /// </summary>
    public void Dispose()
    {
        _hubManager.StateChanged -= OnHubStateChanged;
    }

    /// <summary>
    ///     Handles hub state changes and converts to our interface format
    /// </summary>
    private void OnHubStateChanged(object? sender, EnConnectionState newState)
    {
        // Only notify if state actually changed
        if (_lastKnownState != newState)
        {
            _lastKnownState = newState;

            // Update reconnect attempts based on state
            if (newState == EnConnectionState.Connected) _currentReconnectAttempts = 0;

            // Notify our subscribers
            StateChanged?.Invoke(this, newState);
        }
    }

    /// <summary>
    ///     Event that fires when connection state changes
    /// </summary>
    public event EventHandler<EnConnectionState>? StateChanged;
}
