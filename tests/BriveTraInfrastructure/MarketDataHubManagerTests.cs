/*
 * Drives the process-wide MarketDataHubManager against a server that TradingServer.StandIn.Create
 * builds on a port chosen at start. One test logs in over REST, starts the hub, subscribes to one
 * symbol and waits for its tick. Another passes an unaccepted token and expects the start to fail
 * with an error event. A third checks that symbols marked as open positions stay subscribed
 * through an unsubscribe. Each test detaches its handlers and stops what it started, because the
 * hub is shared.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.SignalR;
using Xunit;

namespace Tests.BriveTraInfrastructure;

[Collection(SingletonCollection.Name)]
public class MarketDataHubManagerTests
{
    /// <summary>
    /// Logs in through the REST client and returns the token that the hub is initialized with.
    /// </summary>
    private static async Task<string> LoginAsync(string baseUrl)
    {
        using var rest = new RestApiClient(HttpConfig.CreateDefault(baseUrl));
        var login = await rest.PostAsync<ClientLoginRequest, ClientLoginDto>("/api/v2/client/Auth/Login",
            new ClientLoginRequest { Username = "5001", Password = "Trader#1" });
        return login.Token;
    }

    [Fact]
    public async Task SubscribedSymbolTicksArriveFromTheHub()
    {
        // Port 0 lets the server bind a free port; Urls.First() reads the bound address once
        // StartAsync has returned.
        var server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await server.StartAsync();
        var hub = MarketDataHubManager.Instance;
        var tick = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<object> onTick = (_, payload) =>
        {
            // Ticks arrive as JsonElement payloads, and only one for symbol 2 completes the wait,
            // so ticks for any other subscribed symbol are ignored.
            if (payload is JsonElement json && json.GetProperty("symbolID").GetUInt64() == 2)
                tick.TrySetResult(json);
        };
        hub.TickReceived += onTick;
        try
        {
            var baseUrl = server.Urls.First();
            hub.Initialize(baseUrl, await LoginAsync(baseUrl));

            Assert.True(await hub.StartAsync());
            Assert.Equal(EnConnectionState.Connected, hub.State);
            // Subscribing only after the hub reports Connected means the wait below covers just
            // the tick delivery.
            await hub.SubscribeToSymbolsAsync(new[] { new SymbolId(2) });

            var json = await tick.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("GBPUSD", json.GetProperty("symbolName").GetString());
            Assert.True(json.GetProperty("bid").GetDouble() > 0);
            Assert.True(hub.IsSubscribed(new SymbolId(2)));
        }
        finally
        {
            hub.TickReceived -= onTick;
            await hub.UnsubscribeFromSymbolsAsync(new[] { new SymbolId(2) });
            await hub.StopAsync();
            await server.StopAsync();
            await server.DisposeAsync();
        }

        // This check sits after the finally block, so it checks that StopAsync leaves the hub
        // Disconnected.
        Assert.Equal(EnConnectionState.Disconnected, hub.State);
    }

    [Fact]
    public async Task RejectedTokenFailsTheStart()
    {
        var server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await server.StartAsync();
        var hub = MarketDataHubManager.Instance;
        Exception? error = null;
        EventHandler<Exception> onError = (_, ex) => error = ex;
        hub.ErrorOccurred += onError;
        try
        {
            hub.Initialize(server.Urls.First(), "not-a-token");

            // A token the server rejects makes StartAsync return false rather than throw, with the
            // failure reported through ErrorOccurred.
            Assert.False(await hub.StartAsync());
            Assert.Equal(EnConnectionState.Disconnected, hub.State);
            Assert.NotNull(error);
        }
        finally
        {
            hub.ErrorOccurred -= onError;
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task OpenPositionSymbolOutlivesUnsubscribe()
    {
        var hub = MarketDataHubManager.Instance;
        // An id that no other test uses, so the marks and subscriptions made here do not mix with
        // theirs.
        var symbol = new SymbolId(990001);

        hub.MarkSymbolsAsOpenPosition(new[] { symbol });
        await hub.SubscribeToSymbolsAsync(new[] { symbol });
        await hub.UnsubscribeFromSymbolsAsync(new[] { symbol });
        // The open-position mark keeps the symbol subscribed despite the unsubscribe. After
        // unmarking, the same unsubscribe removes it.
        Assert.True(hub.IsSubscribed(symbol));

        hub.UnmarkSymbolsAsOpenPosition(new[] { symbol });
        await hub.UnsubscribeFromSymbolsAsync(new[] { symbol });
        Assert.False(hub.IsSubscribed(symbol));
    }
}
