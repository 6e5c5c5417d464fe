/*
 * Tests WebSocketClient and the unified event handler. Two tests run a LocalListener that upgrades
 * requests to WebSockets and scripts what the server does. In one, each frame the client receives
 * is decoded as UTF-8 and passed to UnifiedEventWebSocketHandler, which dispatches to the position
 * handler whose event the test awaits. Other tests feed JSON straight into the handler, connect to
 * a port with nothing listening, and close the first server socket to watch the client go
 * Disconnected and reconnect.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.WebSocket;
using BriveTra.Infrastructure.WebSocket.Configuration;
using BriveTra.Infrastructure.WebSocket.Handlers;
using Xunit;

namespace Tests.BriveTraInfrastructure;

public class WebSocketClientTests
{
    /// <summary>
    /// Only the position and order handlers come from the caller so the test can observe them; the
    /// rest are fresh instances with no listeners.
    /// </summary>
    private static UnifiedEventWebSocketHandler CreateUnified(PositionWebSocketHandler positions, OrderWebSocketHandler orders) =>
        new(positions, orders, new AlertWebSocketHandler(), new MailWebSocketHandler(), new AccountWebSocketHandler(),
            new SymbolWebSocketHandler(), new SymbolParametersWebSocketHandler());

    /// <summary>
    /// endOfMessage set to true sends the whole text as one complete message.
    /// </summary>
    private static async Task SendTextAsync(System.Net.WebSockets.WebSocket socket, string text) =>
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    [Fact]
    public async Task FrameFromSocketReachesPositionHandler()
    {
        string? authorization = null;
        using var server = new LocalListener(async context =>
        {
            // The header is read from the upgrade request, so the token must be set on the client
            // before ConnectAsync.
            authorization = context.Request.Headers["Authorization"];
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // eventType 1 with an object value is expected to arrive as a New position event
            // carrying the full position.
            await SendTextAsync(ws, "{\"eventType\":1,\"eventOwner\":5001,\"subscriptionType\":0," +
                                    "\"value\":{\"id\":77,\"accountId\":5001,\"symbolId\":3,\"amount\":1.5,\"openPrice\":1.1}}");
            // Waiting on a receive keeps the socket open until the client disconnects, so the
            // client is still Connected while the test asserts.
            await ws.ReceiveAsync(new byte[16], CancellationToken.None);
        });

        var positions = new PositionWebSocketHandler();
        var unified = CreateUnified(positions, new OrderWebSocketHandler());
        var received = new TaskCompletionSource<PositionWebSocketEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        positions.PositionReceived += (_, args) => received.TrySetResult(args);

        using var client = new WebSocketClient(WebSocketConfig.Create($"{server.WsUrl}/ws/stream=events", null));
        client.SetAuthToken("tok-ws");
        // The program's own decoding: each frame as UTF-8 text into the unified handler.
        client.MessageReceived += (_, frame) => unified.HandleMessage(Encoding.UTF8.GetString(frame.Span));
        await client.ConnectAsync();

        var args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(EnConnectionState.Connected, client.State);
        Assert.Equal("Bearer tok-ws", authorization);
        Assert.Equal(PositionEventType.New, args.EventType);
        Assert.Equal(77UL, args.PositionId.Value);
        Assert.Equal(1.5, args.Position!.Amount);
        Assert.Equal(3UL, args.Position.SymbolId.Value);
        await client.DisconnectAsync();
        Assert.Equal(EnConnectionState.Disconnected, client.State);
    }

    [Fact]
    public void IdOnlyEventsCarryTheId()
    {
        var positions = new PositionWebSocketHandler();
        var orders = new OrderWebSocketHandler();
        var unified = CreateUnified(positions, orders);
        PositionWebSocketEventArgs? closed = null;
        OrderWebSocketEventArgs<BriveTra.Core.Models.Trading.Orders.PendingOrder>? deleted = null;
        positions.PositionReceived += (_, args) => closed = args;
        orders.PendingOrderReceived += (_, args) => deleted = args;

        // The value here is a bare number, so the handler is expected to give a Close event with
        // id 42 and no Position.
        unified.HandleMessage("{\"eventType\":2,\"eventOwner\":5001,\"value\":42}");
        // PascalCase keys and numbers sent as strings are accepted too: "13" is expected to become
        // a pending-order Delete and "9" its id.
        unified.HandleMessage("{\"EventType\":\"13\",\"Value\":\"9\"}");

        Assert.Equal(PositionEventType.Close, closed!.EventType);
        Assert.Equal(42UL, closed.PositionId.Value);
        Assert.Null(closed.Position);
        Assert.Equal(OrderEventType.Delete, deleted!.EventType);
        Assert.Equal(9UL, deleted.OrderId.Value);
    }

    [Fact]
    public async Task RefusedConnectThrowsAndReportsError()
    {
        // FreePort leaves nothing listening, so the connect is refused.
        using var client = new WebSocketClient(WebSocketConfig.Create($"ws://127.0.0.1:{LocalListener.FreePort()}/ws/stream=events", null));
        Exception? reported = null;
        client.ErrorOccurred += (_, ex) => reported = ex;

        await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());

        // A failed connect both throws to the caller and leaves the client in Error with
        // ErrorOccurred raised.
        Assert.Equal(EnConnectionState.Error, client.State);
        Assert.NotNull(reported);
    }

    [Fact]
    public async Task DroppedConnectionGoesDisconnectedThenReconnects()
    {
        var connections = 0;
        using var server = new LocalListener(async context =>
        {
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // The server closes the first connection at once; later connections wait on a receive
            // and stay open.
            if (Interlocked.Increment(ref connections) == 1)
            {
                await ws.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "restart", CancellationToken.None);
                return;
            }
            await ws.ReceiveAsync(new byte[16], CancellationToken.None);
        });

        var config = WebSocketConfig.Create($"{server.WsUrl}/ws/stream=events", null);
        // A 50 ms reconnect delay keeps the wait for the second connection short.
        config.ReconnectDelay = TimeSpan.FromMilliseconds(50);
        using var client = new WebSocketClient(config);
        var states = new List<EnConnectionState>();
        var reconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.StateChanged += (_, state) =>
        {
            // StateChanged can fire on the client's own threads, so the list is read and written
            // only under this lock.
            lock (states)
            {
                states.Add(state);
                // A second Connected means the reconnect happened, which completes the wait.
                if (states.Count(s => s == EnConnectionState.Connected) == 2)
                    reconnected.TrySetResult();
            }
        };

        await client.ConnectAsync();
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        lock (states)
        {
            var drop = states.IndexOf(EnConnectionState.Disconnected);
            // An index above zero means some state came before the first Disconnected. Together
            // with the checks below, the sequence runs connected, dropped, then connected again as
            // the last state.
            Assert.True(drop > 0);
            Assert.Equal(EnConnectionState.Connected, states[^1]);
            Assert.Equal(2, states.Count(s => s == EnConnectionState.Connected));
        }
    }
}
