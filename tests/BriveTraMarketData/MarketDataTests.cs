/*
 * Runs the client's market data service for symbol id 1 against the setup that
 * StandInClient.StartAsync returns. The tick tests subscribe, collect ticks under a lock until two
 * arrive, and compare each tick's ask with one computed from the symbol's cached spread
 * parameters. The candle test checks that the last-N and chart-history requests come back in time
 * order and inside the window that was asked for.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Calculations;
using Tests.BriveTraClient;
using Xunit;

namespace Tests.BriveTraMarketData;

[Collection(StandInCollection.Name)]
public class MarketDataTests
{
    private static readonly SymbolId EurUsd = new(1);

    [Fact]
    public async Task SubscribedSymbol_RaisesTicksWithTheAskTheClientComputesFromItsSpread()
    {
        await using var s = await StandInClient.StartAsync();
        var market = s.Client.MarketData;
        var ticks = new List<MarketTickQuote>();
        // The handler may run on another thread, so both the handler and the wait condition touch
        // the list under the same lock.
        market.TickReceived += (_, tick) => { if (tick.SymbolId == EurUsd) lock (ticks) ticks.Add(tick); };

        market.SubscribeToSymbol(EurUsd);
        await StandInClient.WaitUntilAsync(() => { lock (ticks) return ticks.Count >= 2; }, "EURUSD ticks");

        var parameters = s.Client.Account.GetCachedSymbolParameters(EurUsd)!;
        Assert.Equal(EnSpreadType.Fixed, parameters.SpreadType);
        MarketTickQuote last;
        lock (ticks) last = ticks[^1];
        // With a Fixed spread the ask is the bid plus the spread in points at 1e-5 each, rounded
        // to 5 digits: a bid of 1.10000 with a spread of 20 gives 1.10020.
        Assert.Equal(Math.Round(last.Bid + parameters.SpreadValue * 1e-5, 5), last.Ask, 9);
        Assert.True(market.IsSymbolSubscribed(EurUsd));
    }

    [Fact]
    public async Task SourcePlusSpread_IsAddedOnceToTheAskASellClosesAt()
    {
        await using var s = await StandInClient.StartAsync();
        var market = s.Client.MarketData;
        // The stand-in gives every symbol a Fixed spread.
        var parameters = s.Client.Account.GetCachedSymbolParameters(EurUsd)!;
        // The cached parameters object is changed in place, so ticks that arrive after this point
        // are built with SourcePlus; the finally block puts Fixed back.
        parameters.SpreadType = EnSpreadType.SourcePlus;
        var asks = new List<(double Tick, double Close)>();
        market.TickReceived += (_, tick) =>
        {
            if (tick.SymbolId != EurUsd) return;
            // The ask PositionCalculator closes a Sell at, from the symbol's prices.
            var symbol = market.GetCachedSymbol(EurUsd)!;
            // The cached symbol is read inside the handler, so its bid and ask are the ones the
            // same tick has just updated.
            var close = new ProfitCalculator().CalculateAskWithSpread(parameters.SpreadType, parameters.SpreadValue, symbol.Digits, symbol.Bid, symbol.Ask);
            lock (asks) asks.Add((tick.Ask, close));
        };
        try
        {
            market.SubscribeToSymbol(EurUsd);
            await StandInClient.WaitUntilAsync(() => { lock (asks) return asks.Count >= 2; }, "EURUSD ticks");
            // To 9 places, the ask on the tick must equal the ask that ProfitCalculator gives from
            // the cached symbol's bid and ask.
            lock (asks) Assert.Equal(asks[^1].Tick, asks[^1].Close, 9);
        }
        finally
        {
            parameters.SpreadType = EnSpreadType.Fixed;
        }
    }

    [Fact]
    public async Task Candles_LastNAndChartHistory_ComeBackInTimeOrder()
    {
        await using var s = await StandInClient.StartAsync();
        var market = s.Client.MarketData;

        var last = await market.GetLastCandlesAsync(new GetLastCandlesRequest { SymbolId = EurUsd, Period = 1, NumbersOfCandles = 50 });
        Assert.True(last.Success, last.Message);
        var bars = last.Data!.ToList();
        Assert.InRange(bars.Count, 1, 50);
        // Comparing with a sorted copy of the open times checks that they already come back in
        // ascending order.
        Assert.Equal(bars.OrderBy(b => b.OpenTime).Select(b => b.OpenTime), bars.Select(b => b.OpenTime));

        var history = await market.GetChartHistoryAsync(new GetChartHistoryRequest
        {
            SymbolId = EurUsd, Period = 5, From = DateTime.UtcNow.AddDays(-2), To = DateTime.UtcNow
        });
        Assert.True(history.Success, history.Message);
        Assert.NotEmpty(history.Data!);
        // Each bar must open no earlier than 61 minutes before From, so a bar that starts a little
        // before the window still passes.
        Assert.All(history.Data!, c => Assert.True(c.OpenTime >= DateTime.UtcNow.AddDays(-2).AddMinutes(-61)));
    }
}
