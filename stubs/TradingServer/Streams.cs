// Push channels of the trading-server stand-in: the events WebSocket (/ws/stream=events), the
// SignalR market-data hub (/hubs/marketdata) and the timer that moves the prices.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;

namespace TradingServer;

/// <summary>
/// Open events sockets. A frame is one event <c>{eventType, eventOwner, subscriptionType, value}</c>
/// (codes of the client's EnWebSocketEventType); account events go to the sessions that subscribed the
/// account through /api/WebSocket/Subscribe, client events (mail) to every socket of the client.
/// </summary>
public sealed class EventStreams
{
    private sealed record Connection(Session Session, Channel<string> Outbox);

    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();
    private readonly ConcurrentDictionary<string, (Session Session, HubCallerContext Context)> _hubConnections = new();

    public void AddHubConnection(Session session, HubCallerContext context) => _hubConnections[context.ConnectionId] = (session, context);

    public void RemoveHubConnection(string connectionId) => _hubConnections.TryRemove(connectionId, out _);

    public async Task RunAsync(HttpContext context, Session session)
    {
        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(session, Channel.CreateUnbounded<string>());
        Guid key = Guid.NewGuid();
        _connections[key] = connection;
        CancellationToken stopping = context.RequestAborted;
        Task sender = Task.Run(async () =>
        {
            try
            {
                await foreach (string frame in connection.Outbox.Reader.ReadAllAsync(stopping))
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, stopping);
                }
                if (socket.State == WebSocketState.Open)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session ended", stopping);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException)
            {
            }
        });
        try
        {
            // The client sends nothing on this socket; reading only notices the close.
            var buffer = new byte[4096];
            while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            _connections.TryRemove(key, out _);
            connection.Outbox.Writer.TryComplete();
            await sender;
        }
    }

    public void ToAccount(ulong accountId, int eventType, object value)
    {
        string frame = Json.Serialize(new { eventType, eventOwner = accountId, subscriptionType = 1, value });
        foreach (Connection c in _connections.Values)
        {
            if (c.Session.Active && c.Session.Subscribed.Contains(accountId)) c.Outbox.Writer.TryWrite(frame);
        }
    }

    public void ToClient(ClientState client, int eventType, object value)
    {
        string frame = Json.Serialize(new { eventType, eventOwner = client.Id, subscriptionType = 2, value });
        foreach (Connection c in _connections.Values)
        {
            if (c.Session.Active && c.Session.Client == client) c.Outbox.Writer.TryWrite(frame);
        }
    }

    /// <summary>Tells the session's sockets that it was disconnected (event 46), then closes them and its market-data connections.</summary>
    public void EndSession(Session session)
    {
        string frame = Json.Serialize(new { eventType = 46, eventOwner = session.Client.Id, subscriptionType = 2, value = session.Id });
        foreach (Connection c in _connections.Values.Where(c => c.Session == session))
        {
            c.Outbox.Writer.TryWrite(frame);
            c.Outbox.Writer.TryComplete();
        }
        foreach (var hub in _hubConnections.Values.Where(h => h.Session == session))
        {
            hub.Context.Abort();
        }
    }
}

/// <summary>
/// Market-data hub. Client → server: SubscribeToSymbols(ulong[]), UnsubscribeFromSymbols(ulong[]);
/// server → client: ReceiveTick with one tick object per message. The token comes as access_token
/// and is checked before the connection is accepted (see StandIn).
/// </summary>
public sealed class MarketDataHub(Market market, EventStreams streams) : Hub
{
    public static string Group(ulong symbolId) => "symbol:" + symbolId;

    public override Task OnConnectedAsync()
    {
        streams.AddHubConnection((Session)Context.GetHttpContext()!.Items["session"]!, Context);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        streams.RemoveHubConnection(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public async Task SubscribeToSymbols(ulong[] symbolIds)
    {
        foreach (ulong id in symbolIds ?? [])
        {
            // Ids of no symbol are passed over, so one stale id doesn't spoil the rest of the list.
            SymbolState? symbol = market.Find(id);
            if (symbol == null) continue;
            await Groups.AddToGroupAsync(Context.ConnectionId, Group(id));
            // The current price right away, so the subscriber doesn't wait for the next move.
            await Clients.Caller.SendAsync("ReceiveTick", market.Snapshot(symbol));
        }
    }

    public async Task UnsubscribeFromSymbols(ulong[] symbolIds)
    {
        foreach (ulong id in symbolIds ?? [])
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, Group(id));
        }
    }
}

/// <summary>Moves the prices every TickIntervalMs, lets the broker react, sends the ticks, and refreshes summaries each second.</summary>
public sealed class Ticker(Market market, Broker broker, IHubContext<MarketDataHub> hub, ServerSettings settings, ILogger<Ticker> log)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(settings.TickIntervalMs, 10)));
        DateTime lastSummary = DateTime.UtcNow;
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                List<Tick> ticks = market.Step();
                broker.OnPrices();
                foreach (Tick tick in ticks)
                {
                    await hub.Clients.Group(MarketDataHub.Group(tick.SymbolId)).SendAsync("ReceiveTick", tick, stoppingToken);
                }
                if (DateTime.UtcNow - lastSummary >= TimeSpan.FromSeconds(1))
                {
                    lastSummary = DateTime.UtcNow;
                    broker.PushSummaries();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogError(e, "Price step failed");
            }
        }
    }
}
