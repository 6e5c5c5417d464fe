using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;

namespace GARVARIA.Infrastructure.Services.Adapters;

/// <summary>
///     Adapter that wraps BriveTraClient to implement Monitorable interface
///     This allows BriveTraClient's ReconnectAsync() to be monitored and auto-reconnected
/// </summary>
public sealed class BriveTraClientAdapter : IConnectionMonitorable
{
    private readonly BriveTraClient _client;
    private int _currentReconnectAttempts;

    public BriveTraClientAdapter(BriveTraClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _currentReconnectAttempts = 0;
    }

    public string ConnectionId => "BriveTraClient_RestApi";
    public string ConnectionName => "REST API Client";
    public int Priority => 95;
    public bool IsEssential => true;
    public bool SupportsAutoReconnect => true;
    public int MaxReconnectAttempts => 5;

    public int CurrentReconnectAttempts
    {
        get => _currentReconnectAttempts;
        set => _currentReconnectAttempts = value;
    }

    /// <summary>
    /// Only Connected or Disconnected are reported; intermediate states are not visible here.
    /// </summary>
    public EnConnectionState State => _client.IsConnected
        ? EnConnectionState.Connected
        : EnConnectionState.Disconnected;

    /// <summary>
    ///     Reconnects the REST API client
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.ReconnectAsync(cancellationToken);
            // A reconnect counts as successful only when the client is also authenticated again.
            return _client.IsConnected && _client.IsAuthenticated;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     Event that fires when connection state changes
    /// </summary>
    public event EventHandler<EnConnectionState>? StateChanged;
}
