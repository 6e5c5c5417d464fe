using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.Session;
using BriveTra.Trading.Batch;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Orders.MarketOrders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using Xunit;

namespace Tests.BriveTraTrading;

public class OrderFlowTests
{
    [Fact]
    public async Task MarketOrder_OpensAPosition_ThatCanBeClosed()
    {
        // Port 0 lets the system pick a free port; app.Urls gives the real address once started.
        var app = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await app.StartAsync();
        try
        {
            using var api = new RestApiClient(new HttpConfig { BaseUrl = app.Urls.First() });
            var login = await api.PostAsync<LoginRequest, LoginResponse>("/api/Login/Login",
                new LoginRequest { Username = "5001", Password = "Trader#1", RememberMe = true });
            // Later REST calls carry the token from this login.
            api.SetAuthToken(login.Token);
            var account = new AccountId(5001);
            // The session context is process-wide, so this sets the client and account for every
            // service in the process, not only this test.
            SessionContextManager.Instance.SetContext(login.Client!.Id, account);

            var symbols = SymbolRepository.Instance;
            var symbolService = new SymbolService(api, symbols);
            // Loading by name puts the symbol into the shared repository, which GetByName reads
            // next.
            var loaded = await symbolService.GetSymbolByNameAsync("EURUSD");
            Assert.True(loaded.Success, loaded.Message);
            var eurusd = symbols.GetByName("EURUSD");
            Assert.NotNull(eurusd);
            // The full list is the server's, not the one symbol cached just above.
            var listed = await symbolService.GetAllSymbolsAsync();
            Assert.True(listed.Success, listed.Message);
            Assert.Contains(listed.Data!, s => s.Name == "GBPUSD");

            var positions = new PositionRepository();
            var orders = new MarketOrderService(api, positions, symbols);
            var opened = await orders.CreateNewOrderAsync(
                new NewMarketOrderRequest(EnSideType.Buy, 0.1, eurusd.Id, "test") { AccountId = account });
            Assert.True(opened.Success, opened.Message);

            var calculator = new PositionCalculator(new ProfitCalculator(), new MarginCalculator(), symbols);
            var positionService = new PositionService(api, positions, calculator, symbols);
            var all = await positionService.GetAllPositionsFromApiAsync(account);
            Assert.True(all.Success, all.Message);
            var position = Assert.Single(all.Data!, p => p.SymbolId == eurusd.Id && p.Comment == "test");

            var levels = await positionService.UpdatePositionSLTPAsync(position.Id, position.OpenPrice - 0.01, position.OpenPrice + 0.01);
            Assert.True(levels.Success, levels.Message);
            // The last argument compares to six decimal places, allowing for floating-point error
            // in the prices.
            Assert.Equal(position.OpenPrice - 0.01, positions.Get(position.Id)!.StopLoss!.Value, 6);
            Assert.Equal(position.OpenPrice + 0.01, positions.Get(position.Id)!.TakeProfit!.Value, 6);

            // Closing part of it keeps the position with the rest.
            var partial = await orders.CloseOrderAsync(new CloseMarketOrderRequest { AccountId = account, PositionId = position.Id, Amount = 0.04 });
            Assert.True(partial.Success, partial.Message);
            // 0.1 opened minus 0.04 closed leaves 0.06.
            Assert.Equal(0.06, positions.Get(position.Id)!.Amount, 6);

            // Close By Hedge closes the smaller position of the pair and takes its amount off the other.
            var sell = await orders.CreateNewOrderAsync(new NewMarketOrderRequest(EnSideType.Sell, 0.02, eurusd.Id) { AccountId = account });
            // The refresh puts the new sell position into the repository before the hedge needs
            // it.
            await positionService.GetAllPositionsFromApiAsync(account);
            var hedged = await orders.CloseByHedgeAsync(new CloseMarketOrdersByHedgeRequest
            {
                AccountId = account, Amount = 0.02, FirstPositionId = position.Id, SecondPositionId = sell.Data!.Id
            });
            Assert.True(hedged.Success, hedged.Message);
            Assert.Null(positions.Get(sell.Data.Id));
            // The 0.02 sell is gone and 0.06 − 0.02 = 0.04 is left on the buy.
            Assert.Equal(0.04, positions.Get(position.Id)!.Amount, 6);

            var closed = await positionService.ClosePositionAsync(position.Id);
            Assert.True(closed.Success, closed.Message);
            Assert.Null(positions.Get(position.Id));

            var again = await positionService.ClosePositionAsync(position.Id);
            // A second close of the same position is refused.
            Assert.False(again.Success);

            // Closing all of a symbol's positions closes them on the server, not only in the cache.
            await orders.CreateNewOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 0.01, eurusd.Id) { AccountId = account });
            // The refresh lets the batch service find the new position in the repository.
            await positionService.GetAllPositionsFromApiAsync(account);
            var batch = new BatchOrderService(api, positions, new BatchOperations(positions));
            Assert.True((await batch.CloseAllPositionsBySymbolAsync(account, eurusd.Id)).Success);
            // The server listing, not the cache, confirms the symbol's positions are closed.
            Assert.DoesNotContain((await positionService.GetAllPositionsFromApiAsync(account)).Data!, p => p.SymbolId == eurusd.Id);
        }
        finally
        {
            // A later login serves a non-empty shared repository as it stands: leave it empty.
            SymbolRepository.Instance.Clear();
            // Stopping in finally releases the server even when an assert above fails.
            await app.StopAsync();
        }
    }
}
