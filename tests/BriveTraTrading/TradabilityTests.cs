/*
 * Checks which opens and closes the trading layer allows for a symbol. Each test adds symbols to
 * the process-wide SymbolRepository through Add, which records their ids for Dispose to remove. It
 * then asks TradabilityGuard or the repository for a verdict and checks the reason code. Further
 * tests cover closing all positions of a refused symbol, trading-time windows at chosen instants,
 * and how ServerErrorParser turns a reply body into an error code and message.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Orders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using Xunit;

namespace Tests.BriveTraTrading;

public class TradabilityTests : IDisposable
{
    /// <summary>
    /// Ids that Add has put into the repository, so that Dispose removes exactly those.
    /// </summary>
    private readonly List<SymbolId> _added = new();

    // The repository is the process-wide one a later login fills from the server: leave it as found.
    public void Dispose() => _added.ForEach(id => SymbolRepository.Instance.Remove(id));

    private Symbol Add(ulong id, Action<Symbol>? change = null)
    {
        // These defaults allow trading: volume from 0.01 to 50 in steps of 0.01, open status, both
        // sides and full trade. A null TradingTimes is expected to pass the checks in tests that
        // never set a schedule.
        var symbol = new Symbol
        {
            Id = new SymbolId(id), Name = $"T-{id}", MinVolume = 0.01, MaxVolume = 50, VolumeStep = 0.01,
            TradeStatus = EnTradeStatus.Open, TradeMode = EnTradeMode.BuySellMode, TradeType = EnTradeType.FullTrade,
            TradingTimes = null!
        };
        // The change runs before AddOrUpdate, so the repository stores the altered symbol.
        change?.Invoke(symbol);
        SymbolRepository.Instance.AddOrUpdate(symbol);
        _added.Add(symbol.Id);
        return symbol;
    }

    [Fact]
    public void ClosedSymbol_IsRefused()
    {
        var symbol = Add(9201, s => s.TradeStatus = EnTradeStatus.Close);

        // A closed trade status refuses both the close and the open, with the same reason.
        var close = TradabilityGuard.CheckClose(SymbolRepository.Instance, symbol.Id);
        var open = TradabilityGuard.CheckOpen(SymbolRepository.Instance, symbol.Id, 1, EnSideType.Buy);

        Assert.False(close.IsAllowed);
        Assert.Equal(EnTradabilityReason.TradeStatusClosed, close.Reason);
        Assert.Equal(EnTradabilityReason.TradeStatusClosed, open.Reason);
        // ToErrorResponse turns the reason into an upper-case error code and starts the message
        // with the action text it is given.
        var response = TradabilityGuard.ToErrorResponse<bool>(close, "Close position");
        Assert.False(response.Success);
        Assert.Equal("TRADE_STATUS_CLOSED", response.ErrorCode);
        Assert.StartsWith("Close position rejected", response.Message);
    }

    [Fact]
    public async Task CloseAllBySymbol_ReportsTheRefusedClose()
    {
        var symbol = Add(9207, s => s.TradeStatus = EnTradeStatus.Close);
        var account = new AccountId(5001);
        // Nothing in this test expects a reply from this base URL; it needs only that the close
        // reports failure and the cached position stays.
        using var api = new RestApiClient(new HttpConfig { BaseUrl = "http://127.0.0.1:1" });
        var positions = new PositionRepository();
        var service = new PositionService(api, positions,
            new PositionCalculator(new ProfitCalculator(), new MarginCalculator(), SymbolRepository.Instance), SymbolRepository.Instance);
        // Cached directly, so CloseAllPositionsBySymbolAsync finds this position for the symbol
        // without any server call.
        service.CachePosition(new Position { Id = new TicketId(1), AccountId = account, SymbolId = symbol.Id, Side = EnSideType.Buy, Amount = 1 });

        var result = await service.CloseAllPositionsBySymbolAsync(account, symbol.Id);

        Assert.False(result.Success);
        Assert.NotNull(positions.Get(new TicketId(1)));
    }

    [Fact]
    public void Open_ChecksVolumeAgainstTheSymbol()
    {
        var symbol = Add(9202);
        var repo = SymbolRepository.Instance;

        // 0.3 lies within 0.01 to 50 and is 30 steps of 0.01, so it passes.
        Assert.True(TradabilityGuard.CheckOpen(repo, symbol.Id, 0.3, EnSideType.Sell).IsAllowed);
        // Zero is reported as VolumeInvalid rather than as below the minimum.
        Assert.Equal(EnTradabilityReason.VolumeInvalid, TradabilityGuard.CheckOpen(repo, symbol.Id, 0, EnSideType.Buy).Reason);
        Assert.Equal(EnTradabilityReason.VolumeBelowMinimum, TradabilityGuard.CheckOpen(repo, symbol.Id, 0.001, EnSideType.Buy).Reason);
        Assert.Equal(EnTradabilityReason.VolumeAboveMaximum, TradabilityGuard.CheckOpen(repo, symbol.Id, 51, EnSideType.Buy).Reason);
        // 0.015 lies within range but is 1.5 steps, so it fails on the step check.
        Assert.Equal(EnTradabilityReason.VolumeNotMultipleOfStep, TradabilityGuard.CheckOpen(repo, symbol.Id, 0.015, EnSideType.Buy).Reason);
        // 9299 is never added, so no symbol exists for it.
        Assert.Equal(EnTradabilityReason.SymbolNotFound, TradabilityGuard.CheckOpen(repo, new SymbolId(9299), 1, EnSideType.Buy).Reason);
        Assert.Equal((0.01, 50.0, 0.01), (repo.GetVolumeRange(symbol.Id).Min, repo.GetVolumeRange(symbol.Id).Max, repo.GetVolumeRange(symbol.Id).Step));
        // An unknown symbol gets the shared SymbolVolumeRange.Empty instance rather than a new
        // range.
        Assert.Same(SymbolVolumeRange.Empty, repo.GetVolumeRange(new SymbolId(9299)));
    }

    [Fact]
    public void Open_ChecksTradeModeAndTradeType()
    {
        var buyOnly = Add(9203, s => s.TradeMode = EnTradeMode.BuyOnlyMode);
        var closeOnly = Add(9204, s => s.TradeType = EnTradeType.JustClose);
        var repo = SymbolRepository.Instance;

        Assert.True(TradabilityGuard.CheckOpen(repo, buyOnly.Id, 1, EnSideType.Buy).IsAllowed);
        // In buy-only mode a Buy passes and a Sell is refused.
        Assert.Equal(EnTradabilityReason.SideNotAllowedByTradeMode, TradabilityGuard.CheckOpen(repo, buyOnly.Id, 1, EnSideType.Sell).Reason);
        // JustClose refuses any open, whichever side is asked for.
        Assert.Equal(EnTradabilityReason.TradeTypeJustClose, TradabilityGuard.CheckOpen(repo, closeOnly.Id, 1, EnSideType.Buy).Reason);
        // A close-only symbol can still be closed.
        Assert.True(TradabilityGuard.CheckClose(repo, closeOnly.Id).IsAllowed);
    }

    [Fact]
    public void TradingWindows_CloseTheMarket()
    {
        // Open Monday 00:00 to Friday 21:00 UTC, closed daily 21:55-22:05 (wrapping windows included).
        var weekly = Add(9205, s => s.TradingTimes = TradingTimes.Create(false, default, DayOfWeek.Monday, new TimeOnly(0, 0),
            DayOfWeek.Friday, new TimeOnly(21, 0), new List<DailyClosingTime> { new(new TimeOnly(23, 50), new TimeOnly(0, 10)) }));
        // A true first argument with a date makes the symbol expire, and the instants below put
        // the cut at the end of that day.
        var expired = Add(9206, s => s.TradingTimes = TradingTimes.Create(true, new DateOnly(2024, 1, 31), default, default, default, default, null!));
        var repo = SymbolRepository.Instance;

        // A Wednesday at noon is inside the weekly window and outside the daily break.
        var wednesdayNoon = new DateTime(2024, 1, 17, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(repo.IsTradable(weekly.Id, 1, EnSideType.Buy, wednesdayNoon).IsAllowed);
        // Saturday noon falls outside the Monday-to-Friday window.
        Assert.Equal(EnTradabilityReason.MarketClosed, repo.IsTradable(weekly.Id, 1, EnSideType.Buy, new DateTime(2024, 1, 20, 12, 0, 0, DateTimeKind.Utc)).Reason);
        // 00:05 falls in the daily break that runs from 23:50 past midnight to 00:10, so a break
        // that wraps midnight closes the market on both sides of it.
        Assert.Equal(EnTradabilityReason.MarketClosed, repo.IsTradable(weekly.Id, 1, EnSideType.Buy, new DateTime(2024, 1, 17, 0, 5, 0, DateTimeKind.Utc)).Reason);
        // Closes are refused during the break as well, here at 23:55.
        Assert.False(TradabilityGuard.CheckClose(repo, weekly.Id, new DateTime(2024, 1, 17, 23, 55, 0, DateTimeKind.Utc)).IsAllowed);
        Assert.True(TradabilityGuard.CheckClose(repo, weekly.Id, wednesdayNoon).IsAllowed);

        // 23:00 on the expiry day is still tradable; the midnight after it is MarketClosed, for
        // closes as well as opens.
        Assert.True(repo.IsTradable(expired.Id, 1, EnSideType.Buy, new DateTime(2024, 1, 31, 23, 0, 0, DateTimeKind.Utc)).IsAllowed);
        Assert.Equal(EnTradabilityReason.MarketClosed, TradabilityGuard.CheckClose(repo, expired.Id, new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc)).Reason);
    }

    [Fact]
    public void ServerErrors_AreReadFromTheBody()
    {
        // A JSON body with code and message fills both fields of the response.
        var structured = ServerErrorParser.ToErrorResponse<bool>("{\"code\":\"NO_MONEY\",\"message\":\"Not enough free margin.\"}", "New market order");
        Assert.Equal(((string?)"NO_MONEY", (string?)"Not enough free margin."), (structured.ErrorCode, structured.Message));

        // Plain text is trimmed and taken as the message with no code, while HTML gives neither
        // field.
        Assert.Equal(((string?)null, (string?)"Market closed"), ServerErrorParser.Parse("  Market closed "));
        Assert.Equal(((string?)null, (string?)null), ServerErrorParser.Parse("<html>502</html>"));
        // An empty body falls back to a message built from the action name.
        Assert.Equal("Close position was rejected by the trading server.",
            ServerErrorParser.ToErrorResponse<bool>("", "Close position").Message);
    }
}
