using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Infrastructure.WebSocket;

namespace GARVARIA.Infrastructure.Services.Adapters;

/// <summary>
///     Adapter that wraps WebSocketClient to implement IConnectionMonitorable
/// </summary>
public sealed class WebSocketClientAdapter : IConnectionMonitorable, IConnectionDisconnectable, IDisposable
{
    private readonly string _connectionId;
    private readonly string _connectionName;
    private readonly WebSocketClient _webSocketClient;
    private int _currentReconnectAttempts;

    public WebSocketClientAdapter(WebSocketClient webSocketClient, string? connectionId = null,
        string? connectionName = null)
    {
        _webSocketClient = webSocketClient ?? throw new ArgumentNullException(nameof(webSocketClient));
        // The default id comes from the hash code and is not unique across clients; pass an
        // explicit id when several are monitored.
        _connectionId = connectionId ?? $"WebSocket_{_webSocketClient.GetHashCode()}";
        _connectionName = connectionName ?? "Events WebSocket";
        _currentReconnectAttempts = 0;

        // Subscribe to WebSocket client state changes
        _webSocketClient.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Disconnects the underlying WebSocket client.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _webSocketClient.DisconnectAsync(cancellationToken);
        }
        catch
        {
        }
    }

    public string ConnectionId => _connectionId;
    public string ConnectionName => _connectionName;
    /// <summary>
    /// Priority and essential status depend on the name containing "Events"; the default name
    /// therefore gives 90 and essential, any other name 80 and non-essential.
    /// </summary>
    public int Priority => _connectionName.Contains("Events") ? 90 : 80;
    public bool IsEssential => _connectionName.Contains("Events");
    public bool SupportsAutoReconnect => true;
    public int MaxReconnectAttempts => 10;

    public int CurrentReconnectAttempts
    {
        get => _currentReconnectAttempts;
        set => _currentReconnectAttempts = value;
    }

    public EnConnectionState State => _webSocketClient.State;

    /// <summary>
    ///     Reconnects the WebSocket client
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _webSocketClient.ReconnectAsync(cancellationToken);
            // Success is judged by the resulting state, since the client's reconnect returns no
            // result.
            return _webSocketClient.State == EnConnectionState.Connected;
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
        _webSocketClient.StateChanged -= OnStateChanged;
    }

    /// <summary>
    ///     Handles state changes from the underlying WebSocket client
    /// </summary>
    private void OnStateChanged(object? sender, EnConnectionState newState)
    {
        // Update reconnect attempts based on state
        if (newState == EnConnectionState.Connected) _currentReconnectAttempts = 0;

        // Notify our subscribers
        StateChanged?.Invoke(this, newState);
    }

    /// <summary>
    ///     Event that fires when connection state changes
    /// </summary>
    public event EventHandler<EnConnectionState>? StateChanged;
}
