using System.Net;
using System.Net.Http.Headers;
using BriveTra.Client.Facades;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.BriveTraClient;

[Collection(StandInCollection.Name)]
public class ClientTests
{
    private static readonly SymbolId EurUsd = new(1);

    [Fact]
    public async Task Login_SelectsAccountAndLoadsItsSummary()
    {
        // StartAsync logs in as user 5001 by default, so connection, account and summary are
        // already loaded before the first assert.
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;

        Assert.True(client.IsConnected);
        // The login name 5001 is also the account the login selects here.
        Assert.Equal(5001ul, client.Session.AccountId!.Value.Value);
        var summary = client.Account.GetAccountBalance();
        // Balance and equity match because no position is open yet to move the equity.
        Assert.Equal(10000, summary.Balance);
        Assert.Equal(10000, summary.Equity);
        Assert.NotEmpty(client.MarketData.GetCachedSymbols());

        // The program disposes a client it replaces without logging out; the shared hub stops with it.
        var hub = BriveTra.Infrastructure.SignalR.MarketDataHubManager.Instance;
        // Waiting for Connected first makes the assert after Dispose show a real drop, not a hub
        // that had never connected.
        await StandInClient.WaitUntilAsync(() => hub.State == EnConnectionState.Connected, "the market-data hub");
        client.Dispose();
        Assert.Equal(EnConnectionState.Disconnected, hub.State);
    }

    [Fact]
    public async Task Login_WithWrongPassword_IsRefused()
    {
        // With login false the client is built but not logged in, so the test makes the login
        // attempt itself.
        await using var s = await StandInClient.StartAsync(login: false);

        // WaitAsync bounds the attempt to 30 s, so a hanging login fails the test instead of
        // blocking the run.
        await Assert.ThrowsAsync<AuthenticationException>(
            () => s.Client.LoginAsync(StandInClient.User, "wrong").WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(s.Client.IsAuthenticated);
    }

    [Fact]
    public async Task MarketOrder_OpensPositionWhoseProfitFollowsTicks_ThenClosesIntoHistory()
    {
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;
        // A set keeps only distinct profits, so a count of two proves the profit changed at least
        // once; the lock is needed because the handler and the poll run on different threads.
        var profits = new HashSet<double>();
        // Until the order returns, positionId is default, so profit updates arriving earlier match
        // nothing and are dropped.
        TicketId positionId = default;
        client.Session.EventHandler.PositionProfitUpdated += (_, update) =>
        {
            foreach (var p in update.Positions.Where(p => p.PositionId == positionId))
                lock (profits) profits.Add(p.Profit);
        };

        var opened = await client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        Assert.True(opened.Success, opened.Message);
        positionId = opened.Data!.Id;
        Assert.Contains(client.Trading.GetCachedPositions(), p => p.Id == positionId);
        await StandInClient.WaitUntilAsync(() => { lock (profits) return profits.Count >= 2; }, "profit to move with ticks");

        // Amount 1 equals the opened amount, so the whole position closes rather than part of it.
        var closed = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest { PositionId = positionId, Amount = 1 });
        Assert.True(closed.Success, closed.Message);
        await StandInClient.WaitUntilAsync(() => client.Trading.GetCachedPosition(positionId) == null, "position to leave the cache");

        // The window reaches one minute past now so that the close just made falls inside it.
        var history = await client.Account.GetPositionHistory(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
        // History entries refer to the closed position through OpenId.
        Assert.Contains(history, h => h.OpenId == positionId.Value);
    }

    [Fact]
    public async Task Positions_PartialCloseCloseByHedgeAndCloseAll()
    {
        await using var s = await StandInClient.StartAsync();
        var trading = s.Client.Trading;
        var accountId = s.Client.Session.AccountId!.Value;
        // The helper asserts each open succeeded and hands back the new position's id.
        async Task<TicketId> Open(EnSideType side, double amount)
        {
            var r = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(side, amount, EurUsd));
            Assert.True(r.Success, r.Message);
            return r.Data!.Id;
        }

        var buy = await Open(EnSideType.Buy, 1);
        // Closing 0.4 of the 1-lot buy leaves 0.6, the amount the wait below expects.
        var partial = await trading.CloseMarketOrderAsync(new CloseMarketOrderRequest { PositionId = buy, Amount = 0.4 });
        Assert.True(partial.Success, partial.Message);
        // Well inside the 10 s poll: the pushed update must keep the rest of the position cached.
        await StandInClient.WaitUntilAsync(() => trading.GetCachedPosition(buy)?.Amount == 0.6, "the partly closed amount", seconds: 5);

        // The sell matches the remaining 0.6, so hedging 0.6 against it leaves neither position
        // open.
        var sell = await Open(EnSideType.Sell, 0.6);
        var hedged = await trading.CloseByHedge(new CloseMarketOrdersByHedgeRequest { Amount = 0.6, FirstPositionId = buy, SecondPositionId = sell });
        Assert.True(hedged.Success, hedged.Message);
        await StandInClient.WaitUntilAsync(() => !trading.GetCachedPositions().Any(), "the hedged pair to close");

        // Two positions on opposite sides, so the close-all below has to close both a buy and a
        // sell.
        await Open(EnSideType.Buy, 0.1);
        await Open(EnSideType.Sell, 0.2);
        var all = await trading.CloseAllMarketOrdersBatchAsync(accountId);
        Assert.True(all.Success, all.Message);
        await StandInClient.WaitUntilAsync(() => !trading.GetCachedPositions().Any(), "the pushed closes");
        // A fresh listing must also come back empty, not only the cache.
        var listed = await trading.GetAllPositionsAsync();
        Assert.Empty(listed.Data!);
    }

    [Fact]
    public async Task SltpAndPendingOrders_AreReadUpdatedAndDeleted()
    {
        await using var s = await StandInClient.StartAsync();
        var trading = s.Client.Trading;
        var opened = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 0.5, EurUsd));
        var positionId = opened.Data!.Id;
        // Open price is the base for the SL/TP and pending-order prices below.
        var price = opened.Data.OpenPrice!.Value;

        // Stop loss 0.01 below and take profit 0.01 above the open price; rounding to five places
        // keeps them equal to the values read back later.
        var created = await trading.CreateSLTPOrderAsync(positionId, 0.5, Math.Round(price - 0.01, 5), Math.Round(price + 0.01, 5));
        Assert.True(created.Success, created.Message);
        await StandInClient.WaitUntilAsync(() => trading.GetSLTPOrderByPositionId(positionId) != null, "the cached SL/TP");
        var sltpId = trading.GetSLTPOrderByPositionId(positionId)!.Id;
        // The deletion is announced even when the request's own answer comes before the server's
        // event: the update's event holds the server's later events back until the delete has answered.
        var deleted = false;
        using var held = new ManualResetEventSlim();
        // The handler blocks the event thread for up to 5 s, until held is set after the delete
        // has answered.
        s.Client.Session.EventHandler.SLTPOrderUpdated += (_, _) => held.Wait(TimeSpan.FromSeconds(5));
        // The flag is OR-ed so a later event about another order can't reset it.
        s.Client.Session.EventHandler.SLTPOrderDeleted += (_, order) => deleted |= order.Id == sltpId;
        var updated = await trading.UpdateSLTPOrderAsync(sltpId, 0.5, Math.Round(price - 0.02, 5), Math.Round(price + 0.02, 5));
        Assert.True(updated.Success, updated.Message);
        // Reading the order back confirms the stop loss moved to 0.02 below the open price.
        Assert.Equal(Math.Round(price - 0.02, 5), (await trading.GetSLTPOrderAsync(sltpId)).Data!.StopLoss);
        // The delete answers while the update's event is still blocked, which is the case the
        // comment above describes.
        Assert.True((await trading.DeleteSLTPOrderAsync(sltpId)).Success);
        // Releasing the handler lets the held-back events run, including the deletion event.
        held.Set();
        await StandInClient.WaitUntilAsync(() => deleted, "the SL/TP deletion event", 5);

        // A sell limit 0.02 above the open price, then moved to 0.03 above with amount 0.4.
        var pending = await trading.CreatePendingOrderAsync(EurUsd, EnPendingType.SellLimit, 0.3, Math.Round(price + 0.02, 5));
        var moved = await trading.UpdatePendingOrderAsync(pending.Data!.Id, Math.Round(price + 0.03, 5), 0.4);
        Assert.True(moved.Success, moved.Message);
        var listed = await trading.GetAllPendingOrdersAsync();
        // Each test starts its own server, so this pending order is the only one listed.
        var order = Assert.Single(listed.Data!);
        Assert.Equal(0.4, order.Amount);
        Assert.Equal(Math.Round(price + 0.03, 5), order.Price);
    }

    [Fact]
    public async Task PendingOrder_IsCreatedListedAndDeleted()
    {
        await using var s = await StandInClient.StartAsync();
        var trading = s.Client.Trading;
        // The cached bid is the base for the limit price below.
        var bid = s.Client.MarketData.GetCachedSymbol(EurUsd)!.Bid;

        // A buy limit 0.01 under the current bid.
        var created = await trading.CreatePendingOrderAsync(EurUsd, EnPendingType.BuyLimit, 0.5, Math.Round(bid - 0.01, 5));
        Assert.True(created.Success, created.Message);
        var listed = await trading.GetAllPendingOrdersAsync();
        Assert.Contains(listed.Data!, o => o.Id == created.Data!.Id);

        var deleted = await trading.DeletePendingOrderAsync(created.Data!.Id);
        Assert.True(deleted.Success, deleted.Message);
        listed = await trading.GetAllPendingOrdersAsync();
        Assert.DoesNotContain(listed.Data!, o => o.Id == created.Data!.Id);
    }

    [Fact]
    public async Task SwitchAccount_SendsLaterOrdersToTheNewAccount()
    {
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;

        // 5002 is another account of the same logged-in client.
        await client.SwitchAccountAsync(new AccountId(5002));
        // The events socket follows the switch: the new account's trade comes back as an event.
        var pushed = false;
        // The handler is attached after the switch, so only events for the new session's account
        // can set the flag.
        client.Session.EventHandler.AccountTransactionReceived += (_, t) => pushed |= t.AccountId.Value == 5002;
        var opened = await client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Sell, 0.1, EurUsd));

        Assert.True(opened.Success, opened.Message);
        // The request names no account, yet the order lands on 5002, the one just switched to.
        Assert.Equal(5002ul, opened.Data!.AccountId.Value);
        var positions = await client.Trading.GetAllPositionsAsync();
        Assert.Contains(positions.Data!, p => p.Id == opened.Data.Id && p.AccountId.Value == 5002);
        await StandInClient.WaitUntilAsync(() => pushed, "the new account's transaction event", 5);
    }

    [Fact]
    public async Task LoginToAnotherClient_LoadsItsSymbolParameters()
    {
        await using var s = await StandInClient.StartAsync();
        // The stand-in gives every client one table: mark the first client's copy to tell them apart.
        s.Client.Account.GetCachedSymbolParameters(EurUsd)!.SpreadValue = 999;

        // The same client object logs out and logs back in as another client, 5003.
        await s.Client.LogoutAsync();
        await s.Client.LoginAsync("5003", "Trader#2").WaitAsync(TimeSpan.FromSeconds(30));

        // A value other than 999 shows the second login reloaded the parameters instead of keeping
        // the marked copy.
        Assert.NotEqual(999, s.Client.Account.GetCachedSymbolParameters(EurUsd)!.SpreadValue);
    }

    [Fact]
    public async Task TradeGate_RefusesClosedSymbolAndTooLittleFreeMargin_BeforeSending()
    {
        await using var s = await StandInClient.StartAsync();
        var rejections = new List<TradingFacade.TradeRejection>();
        void OnRejected(TradingFacade.TradeRejection r) => rejections.Add(r);
        // OnTradeRejected is static, so the handler is removed in finally; left attached, it would
        // collect rejections from later tests.
        TradingFacade.OnTradeRejected += OnRejected;
        try
        {
            var closedSymbol = s.Client.MarketData.GetCachedSymbols().Single(x => x.Name == "US30");
            var refused = await s.Client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, closedSymbol.Id));
            Assert.False(refused.Success);

            // An amount of 50 is meant to need more free margin than the starting account holds,
            // and the gate reports it with this code.
            var tooBig = await s.Client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 50, EurUsd));
            Assert.False(tooBig.Success);
            Assert.Equal("INSUFFICIENT_FREE_MARGIN", tooBig.ErrorCode);

            // Exactly two rejections, one per refused order, and no position created, showing both
            // were stopped before reaching the server.
            Assert.Equal(2, rejections.Count);
            Assert.Empty(s.Client.Trading.GetCachedPositions());
        }
        finally
        {
            TradingFacade.OnTradeRejected -= OnRejected;
        }
    }

    [Fact]
    public async Task Reconnect_ForcesTokenRefreshAndReconnects_ThenLogoutClearsSession()
    {
        // The server lacks the V2 logout endpoint, so logout has to end the session through V1.
        await using var s = await StandInClient.StartAsync(configure: app => app.Use(async (context, next) =>
        {
            // Only this path gets a 404; every other request goes on to the real endpoints.
            if (context.Request.Path.Equals("/api/v2/client/Auth/logout", StringComparison.OrdinalIgnoreCase))
                context.Response.StatusCode = 404;
            else
                await next();
        }));
        var client = s.Client;
        var before = client.Account.GetCurrentAccessToken();
        string? refreshed = null;
        // The handler records the token the client reports after refreshing.
        client.AccessTokenRefreshed += token => refreshed = token;

        await client.ReconnectAsync();

        Assert.NotNull(refreshed);
        // A new token, different from the one before, shows the refresh was forced rather than
        // skipped.
        Assert.NotEqual(before, refreshed);
        Assert.True(client.IsConnected);
        // A server call succeeding after the reconnect shows the new token is accepted.
        Assert.NotNull(await client.GetServerTimeAsync());

        // The token is kept so the server can be asked afterwards whether it still accepts it.
        var token = client.Account.GetCurrentAccessToken();
        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
        Assert.Null(client.Account.GetCurrentAccessToken());
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A 401 for the old token shows logout ended the session on the server, not only in the
        // client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(s.BaseUrl + "/api/v2/client/Sessions")).StatusCode);
    }

    [Fact]
    public async Task Reconnect_AfterTheServerRestarted_LogsInAgainAndOrdersGoThrough()
    {
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;
        // Stopped without waiting for the open sockets to finish.
        await s.Server.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
        await StandInClient.WaitUntilAsync(() => !client.IsConnected, "the events socket to drop");

        // The server started again knows no session from before it stopped.
        await using var restarted = TradingServer.StandIn.Create(s.BaseUrl);
        await restarted.StartAsync();

        // Up to 30 s is allowed, since the client has to log in again before it counts as
        // connected.
        await StandInClient.WaitUntilAsync(() => client.IsConnected, "the reconnect", 30);
        var order = await client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 0.1, EurUsd));
        // An order succeeding proves the new session is usable, not just connected.
        Assert.True(order.Success, order.Message);
    }
}
