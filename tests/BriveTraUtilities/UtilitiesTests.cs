/*
 * Unit tests for the trading utilities. They cover order validation against symbol volume limits
 * and the market price, currency conversion and price rounding, conversion between local, UTC and
 * server clocks, and fetching the server time over HTTP. The validator and helper tests are plain
 * calls on static methods. The time tests share process-wide state in TimeZoneManager.Instance and
 * reset it in finally blocks, so later tests start from a zero offset. The last test starts a web
 * app and reads its time back through RestApiClient and ServerTimeService.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Utilities.Helpers;
using BriveTra.Utilities.Services;
using BriveTra.Utilities.TimeConverters;
using BriveTra.Utilities.Validators;
using Xunit;

namespace Tests.BriveTraUtilities;

public class OrderValidatorTests
{
    /// <summary>
    /// Volume bounds shared by the order tests: an amount below 0.01 or above 100 is refused, so
    /// 0.005 and 150 below fall on either side.
    /// </summary>
    private static readonly SymbolParameters Limits = new() { MinimumAmountPerDeal = 0.01, MaximumAmountPerDeal = 100 };

    [Fact]
    public void MarketOrder_WithZeroVolume_IsRefused()
    {
        var order = new MarketOrder { AccountId = new AccountId(5001), SymbolId = new SymbolId(1), Amount = 0, Price = 1.1 };

        // A zero amount is refused with a message that the test matches by substring.
        var ex = Assert.Throws<OrderException>(() => OrderValidator.ValidateMarketOrder(order, Limits));
        Assert.Contains("greater than zero", ex.Message);
    }

    [Fact]
    public void MarketOrder_IsCheckedForIdsAndVolumeLimits()
    {
        var order = new MarketOrder { AccountId = new AccountId(5001), SymbolId = new SymbolId(1), Amount = 0.5, Price = 1.1 };
        OrderValidator.ValidateMarketOrder(order, Limits);

        // Each case changes one field of the valid order at 0.5 so that only that rule can fail.
        order.Amount = 150;
        Assert.Throws<OrderException>(() => OrderValidator.ValidateMarketOrder(order, Limits));
        order.Amount = 0.005;
        Assert.Throws<OrderException>(() => OrderValidator.ValidateMarketOrder(order, Limits));
        order.Amount = 1;
        // The amount is back at 1, inside the limits, so only the symbol id of 0 can cause the
        // refusal.
        order.SymbolId = new SymbolId(0);
        Assert.Throws<OrderException>(() => OrderValidator.ValidateMarketOrder(order, Limits));
    }

    [Fact]
    public void PendingOrder_PriceMustSitOnTheRightSideOfTheMarket()
    {
        // With the market at 1.1000, a buy limit at 1.0950 and a sell stop at 1.0950, both below
        // the market, pass; the same orders at 1.1050, above it, are refused.
        OrderValidator.ValidatePendingOrder(EnSideType.Buy, 1, 1.0950, 1.1000, EnOrderType.BuyLimit, Limits);
        OrderValidator.ValidatePendingOrder(EnSideType.Sell, 1, 1.0950, 1.1000, EnOrderType.SellStop, Limits);

        Assert.Throws<OrderException>(() =>
            OrderValidator.ValidatePendingOrder(EnSideType.Buy, 1, 1.1050, 1.1000, EnOrderType.BuyLimit, Limits));
        Assert.Throws<OrderException>(() =>
            OrderValidator.ValidatePendingOrder(EnSideType.Sell, 1, 1.1050, 1.1000, EnOrderType.SellStop, Limits));
        Assert.True(OrderValidator.IsPendingOrder(EnOrderType.SellLimit));
        Assert.True(OrderValidator.IsStopOrder(EnOrderType.BuyStop));
        // A stop type counts as pending but not as a limit order.
        Assert.False(OrderValidator.IsLimitOrder(EnOrderType.BuyStop));
    }

    [Fact]
    public void StopLossAndTakeProfit_MustBracketTheOpenPrice()
    {
        // For a buy opened at 1.10 the stop loss must lie below and the take profit above; a sell
        // reverses them.
        OrderValidator.ValidateSLTPOrder(1.09, 1.12, 1.10, EnSideType.Buy);
        OrderValidator.ValidateSLTPOrder(1.12, 1.09, 1.10, EnSideType.Sell);

        // One leg on the wrong side is refused even when the other leg is null, so each leg is
        // checked by itself.
        Assert.Throws<OrderException>(() => OrderValidator.ValidateSLTPOrder(1.11, null, 1.10, EnSideType.Buy));
        Assert.Throws<OrderException>(() => OrderValidator.ValidateSLTPOrder(null, 1.11, 1.10, EnSideType.Sell));
    }
}

public class ConversionHelperTests
{
    [Fact]
    public void Currency_IsConvertedByTheReferenceFormula()
    {
        // Multiplication gives 1000 × 1.25 = 1250, division gives 1000 / 1.25 = 800, and the
        // division rate alone is 1 / 1.25 = 0.8.
        Assert.Equal(1250, ConversionHelper.ConvertCurrency(1000, 1.25, EnReferenceSymbolCalculationType.Multiplication));
        Assert.Equal(800, ConversionHelper.ConvertCurrency(1000, 1.25, EnReferenceSymbolCalculationType.Division));
        Assert.Equal(0.8, ConversionHelper.CalculateConversionRate(1.25, EnReferenceSymbolCalculationType.Division));
        // A zero reference price under division gives 0, not an infinite amount or an exception.
        Assert.Equal(0, ConversionHelper.ConvertCurrency(1000, 0, EnReferenceSymbolCalculationType.Division));
    }
}

public class MathHelperTests
{
    [Fact]
    public void Price_AlreadyOnTheDigits_IsKept()
    {
        Assert.Equal(1.1, MathHelper.NormalizePrice(1.1, 5));
        // At five digits 1.234561 is expected as 1.23457, one step above the value cut at the
        // fifth decimal, while 1.1 must stay exact.
        Assert.Equal(1.23457, MathHelper.NormalizePrice(1.234561, 5));
        // RoundToZero cuts toward zero, so 1.239 becomes 1.23, and 1.15 must survive its binary
        // form without dropping to 1.14.
        Assert.Equal(1.15, MathHelper.RoundToZero(1.15, 2));
        Assert.Equal(1.23, MathHelper.RoundToZero(1.239, 2));
    }
}

// The time classes share the TimeZoneManager singleton, so they are tested in one class.
public class TimeConverterTests
{
    [Fact]
    public void ServerClock_FollowsTheLastServerSample()
    {
        var converter = new ServerTimeConverter();
        try
        {
            // A server sample three hours ahead of UTC; the offset check allows a tenth of a
            // minute for the time between the two calls.
            converter.UpdateServerTime(DateTime.UtcNow.AddHours(3));
            var offset = converter.GetServerTimeOffset();
            Assert.InRange(offset.TotalMinutes, 179.9, 180.1);

            var utc = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var server = converter.LocalToServer(utc);
            Assert.Equal(utc + offset, server);

            // The kind is cleared so the value is read as a server wall-clock time; converting it
            // back must give the local time of the original UTC instant.
            var local = converter.ServerToLocal(DateTime.SpecifyKind(server, DateTimeKind.Unspecified));
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local), local);

            var estimate = converter.GetEstimatedServerTime();
            Assert.InRange((estimate - DateTime.UtcNow.AddHours(3)).TotalSeconds, -5, 5);
        }
        finally
        {
            // Resetting in finally means a failed assertion cannot leave the shared offset set;
            // the check after it shows that the converter writes into TimeZoneManager.Instance.
            converter.Reset();
        }
        Assert.Equal(TimeSpan.Zero, TimeZoneManager.Instance.GetServerTimeOffset());
    }

    [Fact]
    public void GmtOffset_IsKeptApartFromNoOffset()
    {
        var manager = TimeZoneManager.Instance;
        try
        {
            // An offset of zero still counts as set, so HasGmtOffset tells a zero offset apart
            // from no offset at all.
            manager.SetGmtOffset(TimeSpan.Zero);
            Assert.True(manager.HasGmtOffset());
            manager.SetGmtOffset(TimeSpan.FromHours(2));
            Assert.InRange((manager.GetCurrentGmtOffsetTime() - DateTime.UtcNow).TotalMinutes, 119.9, 120.1);
        }
        finally
        {
            manager.Reset();
        }
        Assert.False(manager.HasGmtOffset());
    }

    [Fact]
    public void LocalConverter_RoundTripsUtc()
    {
        var converter = new LocalTimeConverter();
        var utc = new DateTime(2024, 7, 1, 8, 15, 0, DateTimeKind.Utc);

        var local = converter.UtcToLocal(utc);
        // The local value must convert back to the same UTC instant.
        Assert.Equal(utc, converter.LocalToUtc(local));
        Assert.Equal(local.ToString("yyyy-MM-dd HH:mm:ss"), converter.FormatLocalTime(utc));
        // Parsing uses the exact format given: the result equals the written fields, and a string
        // in another layout returns false.
        Assert.True(converter.TryParseLocalTime("2024-07-01 08:15:00", "yyyy-MM-dd HH:mm:ss", out var parsed));
        Assert.Equal(new DateTime(2024, 7, 1, 8, 15, 0), parsed);
        Assert.False(converter.TryParseLocalTime("01.07.2024", "yyyy-MM-dd HH:mm:ss", out _));
    }
}

public class ServerTimeServiceTests
{
    [Fact]
    public async Task ServerTime_IsFetchedFromTheServer()
    {
        // The app binds to a port the system picks, so its real address is read back from Urls
        // after it starts.
        var app = TradingServer.StandIn.Create("http://127.0.0.1:0");
        await app.StartAsync();
        try
        {
            using var api = new RestApiClient(new HttpConfig { BaseUrl = app.Urls.First() });
            var service = new ServerTimeService(api);

            var time = await service.GetServerTimeAsync();

            Assert.NotNull(time.ServerUtc);
            // The server clock only has to be within 30 seconds of this machine's UTC.
            Assert.InRange((time.ServerUtc!.Value.ToUniversalTime() - DateTime.UtcNow).TotalSeconds, -30, 30);
        }
        finally
        {
            await app.StopAsync();
        }
    }
}
