using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Branding;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart;
using GARVARIA.UI.ViewModels;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class ChartTradingTests : IAsyncLifetime
{
    private static readonly SymbolId EurUsd = new(1);
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        _server = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        Brand.SetRuntimeOverride("ApiBaseUrl", _server.Urls.First());
        await LoginWindowModel.LoginToServerAsync("5002", "Trader#1", "Stand-in", false);
    }

    public async Task DisposeAsync()
    {
        try { await BriveTraClientService.Instance.LogoutAsync(); } catch { }
        AuthenticationService.Instance.Logout();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Dragging_position_lines_sets_the_stops_on_the_server()
    {
        var trading = BriveTraClientService.Instance.Client!.Trading;
        var opened = await trading.OpenMarketOrderAsync(new NewMarketOrderRequest(EnSideType.Buy, 1, EurUsd));
        Assert.True(opened.Success, opened.Message);
        var ticket = opened.Data!.Id;
        double entry = opened.Data.OpenPrice ?? 0;

        // Entry line dragged up on a buy: a take profit is created there.
        Assert.True(await PositionLineTrading.ApplyDragAsync(new PositionLineDragCompletedEventArgs
        {
            Ticket = ticket.Value, LineType = PositionOverlayLineType.EntryPrice, IsBuy = true,
            OriginalPrice = entry, NewPrice = entry + 0.0100,
            IsCreatingNewLine = true, CreatedLineType = PositionOverlayLineType.TakeProfit
        }));
        // Then a stop loss line dragged to a new price keeps that take profit.
        Assert.True(await PositionLineTrading.ApplyDragAsync(new PositionLineDragCompletedEventArgs
        {
            Ticket = ticket.Value, LineType = PositionOverlayLineType.StopLoss, IsBuy = true,
            OriginalPrice = entry - 0.0050, NewPrice = entry - 0.0080
        }));

        var order = Assert.Single((await trading.GetAllSLTPOrdersAsync()).Data!, o => o.PositionId == ticket);
        Assert.Equal(entry + 0.0100, order.TakeProfit!.Value, 5);
        Assert.Equal(entry - 0.0080, order.StopLoss!.Value, 5);

        Assert.True(await PositionLineTrading.CloseAsync(ticket.Value));
    }
}
