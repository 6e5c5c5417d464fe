using System.Text.Json;
using BriveTra.Core.Constants;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.MarketData;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using Microsoft.AspNetCore.SignalR.Client;

namespace BriveTra.Infrastructure.SignalR;

/// <summary>
/// The one connection to the market-data hub ({baseUrl}/hubs/marketdata). It keeps the set of
/// subscribed symbols and sends it again after every (re)connect, raises each "ReceiveTick"
/// message through TickReceived, and protects symbols with open positions from unsubscription:
/// an unsubscribe of such a symbol is held back until it is unmarked and a grace period passed.
/// </summary>
public sealed class MarketDataHubManager
{
    #region Singleton
    private static readonly Lazy<MarketDataHubManager> _instance = new(() => new MarketDataHubManager());
    public static MarketDataHubManager Instance => _instance.Value;
    #endregion

    #region Constants
    private const string SubscribeMethod = "SubscribeToSymbols";
    private const string UnsubscribeMethod = "UnsubscribeFromSymbols";
    private const string TickMethod = "ReceiveTick";
    private static readonly TimeSpan UnsubscribeGracePeriod = TimeSpan.FromSeconds(30);
    #endregion

    #region Fields
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private readonly HashSet<SymbolId> _deferredUnsubscribe = new();
    private readonly FileLogger _logger;
    private readonly HashSet<SymbolId> _openPositionSymbols = new();
    private readonly HashSet<SymbolId> _subscribedSymbols = new();
    private readonly object _sync = new();
    private volatile string? _accessToken;
    private HubConnection? _connection;
    private string? _hubUrl;
    private int _state = (int)EnConnectionState.Disconnected;
    #endregion

    #region Constructor
    private MarketDataHubManager()
    {
        _logger = LogManager.Instance.GetLogger(nameof(MarketDataHubManager));
    }
    #endregion

    #region Properties and Events
    public EnConnectionState State => (EnConnectionState)Volatile.Read(ref _state);

    public event EventHandler<EnConnectionState>? StateChanged;

    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// One tick per message, as the hub sent it (a JsonElement).
    /// </summary>
    public event EventHandler<object>? TickReceived;
    #endregion

    #region Connection
    /// <summary>
    /// Sets the server and token. A new server address replaces the connection (the old one is
    /// stopped); the same address only takes the new token.
    /// </summary>
    public void Initialize(string baseUrl, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));

        var hubUrl = baseUrl.TrimEnd('/') + ApiEndpoints.MarketDataHub;
        HubConnection? previous;

        lock (_sync)
        {
            _accessToken = accessToken;
            if (_connection != null && _hubUrl == hubUrl)
                return;

            previous = _connection;
            _connection = BuildConnection(hubUrl);
            _hubUrl = hubUrl;
        }

        if (previous != null)
        {
            SetState(EnConnectionState.Disconnected);
            _ = previous.DisposeAsync().AsTask();
        }
    }

    /// <summary>
    /// False when Initialize was not called or the connection could not be opened.
    /// </summary>
    public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        if (connection == null)
        {
            _logger.Warning("StartAsync called before Initialize.");
            return false;
        }

        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (connection.State == HubConnectionState.Connected)
            {
                SetState(EnConnectionState.Connected);
                return true;
            }

            // A connection that is reconnecting by itself cannot be started again.
            if (connection.State != HubConnectionState.Disconnected)
                return false;

            SetState(EnConnectionState.Connecting);
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
            SetState(EnConnectionState.Connected);
            _logger.Info($"Connected to {_hubUrl}.");
        }
        catch (Exception ex)
        {
            _logger.Warning($"Connect to {_hubUrl} failed.", ex);
            SetState(EnConnectionState.Disconnected);
            RaiseError(ex);
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }

        // The connection is up even when the hub refuses part of the kept subscriptions.
        try
        {
            await SendSubscriptionsAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning("Re-subscribing after connect failed.", ex);
            RaiseError(ex);
        }

        return true;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        if (connection == null)
            return;

        await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (connection.State != HubConnectionState.Disconnected)
                SetState(EnConnectionState.Disconnecting);

            await connection.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SetState(EnConnectionState.Disconnected);
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The hub reads the token when it (re)connects, so the new one is used from the next connect.
    /// </summary>
    public Task RefreshAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
            _accessToken = accessToken;

        return Task.CompletedTask;
    }

    public Task<MarketDataConnectionInfo?> GetConnectionInfoAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        if (connection == null)
            return Task.FromResult<MarketDataConnectionInfo?>(null);

        int count;
        lock (_sync)
            count = _subscribedSymbols.Count;

        return Task.FromResult<MarketDataConnectionInfo?>(new MarketDataConnectionInfo
        {
            ConnectionId = connection.ConnectionId,
            State = State,
            HubUrl = _hubUrl ?? string.Empty,
            SubscribedSymbolsCount = count
        });
    }
    #endregion

    #region Subscriptions
    /// <summary>
    /// The symbols are kept while disconnected and sent when the connection opens.
    /// </summary>
    public async Task SubscribeToSymbolsAsync(IEnumerable<SymbolId> symbolIds, CancellationToken cancellationToken = default)
    {
        var ids = symbolIds.Where(id => id.IsValid).Distinct().ToArray();
        if (ids.Length == 0)
            return;

        lock (_sync)
        {
            foreach (var id in ids)
            {
                _subscribedSymbols.Add(id);
                _deferredUnsubscribe.Remove(id);
            }
        }

        var connection = _connection;
        if (connection?.State == HubConnectionState.Connected)
            await connection.InvokeAsync(SubscribeMethod, ToWire(ids), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Symbols marked as open positions stay subscribed; their unsubscribe waits for the unmark.
    /// </summary>
    public async Task UnsubscribeFromSymbolsAsync(IEnumerable<SymbolId> symbolIds, CancellationToken cancellationToken = default)
    {
        var removed = new List<SymbolId>();
        lock (_sync)
        {
            foreach (var id in symbolIds.Distinct())
            {
                if (_openPositionSymbols.Contains(id))
                    _deferredUnsubscribe.Add(id);
                else if (_subscribedSymbols.Remove(id))
                    removed.Add(id);
            }
        }

        var connection = _connection;
        if (removed.Count > 0 && connection?.State == HubConnectionState.Connected)
            await connection.InvokeAsync(UnsubscribeMethod, ToWire(removed), cancellationToken).ConfigureAwait(false);
    }

    public void MarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
    {
        lock (_sync)
        {
            foreach (var id in symbolIds)
            {
                _openPositionSymbols.Add(id);
                _deferredUnsubscribe.Remove(id);
            }
        }
    }

    /// <summary>
    /// An unsubscribe held back for these symbols runs after the grace period, unless the symbol
    /// was marked or subscribed again meanwhile.
    /// </summary>
    public void UnmarkSymbolsAsOpenPosition(IEnumerable<SymbolId> symbolIds)
    {
        var held = new List<SymbolId>();
        lock (_sync)
        {
            foreach (var id in symbolIds)
            {
                if (_openPositionSymbols.Remove(id) && _deferredUnsubscribe.Contains(id))
                    held.Add(id);
            }
        }

        if (held.Count > 0)
            _ = RunDeferredUnsubscribeAsync(held);
    }

    public IReadOnlyCollection<SymbolId> GetSubscribedSymbols()
    {
        lock (_sync)
            return _subscribedSymbols.ToArray();
    }

    public IReadOnlyCollection<SymbolId> GetOpenPositionSymbols()
    {
        lock (_sync)
            return _openPositionSymbols.ToArray();
    }

    public bool IsSubscribed(SymbolId symbolId)
    {
        lock (_sync)
            return _subscribedSymbols.Contains(symbolId);
    }
    #endregion

    #region Private Methods
    private HubConnection BuildConnection(string hubUrl)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options => options.AccessTokenProvider = () => Task.FromResult(_accessToken))
            .WithAutomaticReconnect()
            .Build();

        connection.On<JsonElement>(TickMethod, OnTick);

        // Events of a connection that Initialize has replaced are ignored.
        connection.Reconnecting += error =>
        {
            if (ReferenceEquals(connection, _connection))
                SetState(EnConnectionState.Reconnecting);
            return Task.CompletedTask;
        };

        connection.Reconnected += async _ =>
        {
            if (!ReferenceEquals(connection, _connection))
                return;

            SetState(EnConnectionState.Connected);
            try
            {
                await SendSubscriptionsAsync(connection, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning("Re-subscribing after reconnect failed.", ex);
                RaiseError(ex);
            }
        };

        connection.Closed += error =>
        {
            if (ReferenceEquals(connection, _connection))
            {
                SetState(EnConnectionState.Disconnected);
                if (error != null)
                {
                    _logger.Warning("Market-data hub connection closed.", error);
                    RaiseError(error);
                }
            }

            return Task.CompletedTask;
        };

        return connection;
    }

    private void OnTick(JsonElement tick)
    {
        try
        {
            TickReceived?.Invoke(this, tick);
        }
        catch (Exception ex)
        {
            _logger.Error("TickReceived subscriber threw.", ex);
        }
    }

    private async Task SendSubscriptionsAsync(HubConnection connection, CancellationToken cancellationToken)
    {
        SymbolId[] ids;
        lock (_sync)
            ids = _subscribedSymbols.ToArray();

        if (ids.Length > 0)
            await connection.InvokeAsync(SubscribeMethod, ToWire(ids), cancellationToken).ConfigureAwait(false);
    }

    private async Task RunDeferredUnsubscribeAsync(IReadOnlyCollection<SymbolId> symbolIds)
    {
        try
        {
            await Task.Delay(UnsubscribeGracePeriod).ConfigureAwait(false);

            var due = new List<SymbolId>();
            lock (_sync)
            {
                foreach (var id in symbolIds)
                {
                    if (!_openPositionSymbols.Contains(id) && _deferredUnsubscribe.Remove(id))
                        due.Add(id);
                }
            }

            if (due.Count > 0)
                await UnsubscribeFromSymbolsAsync(due).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning("Deferred unsubscribe failed.", ex);
        }
    }

    private static ulong[] ToWire(IEnumerable<SymbolId> symbolIds) => symbolIds.Select(id => id.Value).ToArray();

    private void SetState(EnConnectionState state)
    {
        var previous = (EnConnectionState)Interlocked.Exchange(ref _state, (int)state);
        if (previous == state)
            return;

        try
        {
            StateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            _logger.Error("StateChanged subscriber threw.", ex);
        }
    }

    private void RaiseError(Exception ex)
    {
        try
        {
            ErrorOccurred?.Invoke(this, ex);
        }
        catch (Exception handlerEx)
        {
            _logger.Error("ErrorOccurred subscriber threw.", handlerEx);
        }
    }
    #endregion
}
