using BriveTra.Client.Facades;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using Xunit;

namespace Tests.BriveTraClient;

[Collection(StandInCollection.Name)]
public class ClientTests
{
    private static readonly SymbolId EurUsd = new(1);

    [Fact]
    public async Task Login_SelectsAccountAndLoadsItsSummary()
    {
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;

        Assert.True(client.IsConnected);
        Assert.Equal(5001ul, client.Session.AccountId!.Value.Value);
        var summary = client.Account.GetAccountBalance();
        Assert.Equal(10000, summary.Balance);
        Assert.Equal(10000, summary.Equity);
        Assert.NotEmpty(client.MarketData.GetCachedSymbols());
    }

    [Fact]
    public async Task Login_WithWrongPassword_IsRefused()
    {
        await using var s = await StandInClient.StartAsync(login: false);

        await Assert.ThrowsAsync<AuthenticationException>(
            () => s.Client.LoginAsync(StandInClient.User, "wrong").WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(s.Client.IsAuthenticated);
    }

    [Fact]
    public async Task MarketOrder_OpensPositionWhoseProfitFollowsTicks_ThenClosesIntoHistory()
    {
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;
        var profits = new HashSet<double>();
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

        var closed = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest { PositionId = positionId, Amount = 1 });
        Assert.True(closed.Success, closed.Message);
        await StandInClient.WaitUntilAsync(() => client.Trading.GetCachedPosition(positionId) == null, "position to leave the cache");

        var history = await client.Account.GetPositionHistory(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.Contains(history, h => h.OpenId == positionId.Value);
    }

    [Fact]
    public async Task PendingOrder_IsCreatedListedAndDeleted()
    {
        await using var s = await StandInClient.StartAsync();
        var trading = s.Client.Trading;
        var bid = s.Client.MarketData.GetCachedSymbol(EurUsd)!.Bid;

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

        await client.SwitchAccountAsync(new AccountId(5002));
        var opened = await client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Sell, 0.1, EurUsd));

        Assert.True(opened.Success, opened.Message);
        Assert.Equal(5002ul, opened.Data!.AccountId.Value);
        var positions = await client.Trading.GetAllPositionsAsync();
        Assert.Contains(positions.Data!, p => p.Id == opened.Data.Id && p.AccountId.Value == 5002);
    }

    [Fact]
    public async Task TradeGate_RefusesClosedSymbolAndTooLittleFreeMargin_BeforeSending()
    {
        await using var s = await StandInClient.StartAsync();
        var rejections = new List<TradingFacade.TradeRejection>();
        void OnRejected(TradingFacade.TradeRejection r) => rejections.Add(r);
        TradingFacade.OnTradeRejected += OnRejected;
        try
        {
            var closedSymbol = s.Client.MarketData.GetCachedSymbolByName("US30")!;
            var refused = await s.Client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, closedSymbol.Id));
            Assert.False(refused.Success);

            var tooBig = await s.Client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 50, EurUsd));
            Assert.False(tooBig.Success);
            Assert.Equal("INSUFFICIENT_FREE_MARGIN", tooBig.ErrorCode);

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
        await using var s = await StandInClient.StartAsync();
        var client = s.Client;
        var before = client.Account.GetCurrentAccessToken();
        string? refreshed = null;
        client.AccessTokenRefreshed += token => refreshed = token;

        await client.ReconnectAsync();

        Assert.NotNull(refreshed);
        Assert.NotEqual(before, refreshed);
        // The reconnect's own disconnect also wakes the client's reconnect loop, which reconnects once more.
        await StandInClient.WaitUntilAsync(() => client.IsConnected, "the events socket to be connected again");
        Assert.NotNull(await client.GetServerTimeAsync());

        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
        Assert.Null(client.Account.GetCurrentAccessToken());
    }
}
