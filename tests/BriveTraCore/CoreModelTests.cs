/*
 * Unit tests of the core models that need no server. They cover date parsing in account history,
 * strongly typed ids in JSON, enum checks in requests, pairing of history records, recomputing the
 * account summary and reading the WebSocket event envelope. Both Newtonsoft.Json and
 * System.Text.Json are exercised, each on the models it is used with here.
 */
using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Common.Events;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using Newtonsoft.Json;
using Xunit;

namespace Tests.BriveTraCore;

public class CoreModelTests
{
    [Fact]
    public void AccountHistory_ReadsDayFirstDatesAsUtc_AndRefusesOtherText()
    {
        var record = JsonConvert.DeserializeObject<AccountHistory>(
            "{\"Ticket\":7,\"DateTime\":\"02\\/03\\/2024 14:30:00\",\"OpenTime\":null}")!;

        // The first field of the date text is read as the day and the second as the month, and the
        // result is marked UTC.
        Assert.Equal(new DateTime(2024, 3, 2, 14, 30, 0, DateTimeKind.Utc), record.DateTime);
        Assert.Equal(DateTimeKind.Utc, record.DateTime.Kind);
        // A null OpenTime stays null instead of becoming a default date.
        Assert.Null(record.OpenTime);
        // Text that is not in the day-first form throws JsonSerializationException.
        Assert.Throws<JsonSerializationException>(() =>
            JsonConvert.DeserializeObject<AccountHistory>("{\"DateTime\":\"March 2nd\"}"));
    }

    [Fact]
    public void StrongIds_TravelAsPlainNumbers_AndZeroIsNotValid()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new GetSLTPOrderProbe { Id = new TicketId(42), Symbol = new SymbolId(7) });
        // Ids are written as bare numbers, not as objects wrapping a value.
        Assert.Equal("{\"Id\":42,\"Symbol\":7}", json);

        var back = System.Text.Json.JsonSerializer.Deserialize<GetSLTPOrderProbe>(json)!;
        Assert.Equal(new TicketId(42), back.Id);
        Assert.True(back.Symbol.IsValid);
        // Zero is not a valid id, and SymbolId.Default is invalid too.
        Assert.False(new AccountId(0).IsValid);
        Assert.False(SymbolId.Default.IsValid);
    }

    private sealed class GetSLTPOrderProbe
    {
        public TicketId Id { get; set; }
        public SymbolId Symbol { get; set; }
    }

    [Fact]
    public void Requests_RefuseUndefinedEnumValues_WithValidationException()
    {
        // Both the property setter and JSON deserialization reject the undefined value 99 with
        // ValidationException.
        Assert.Throws<ValidationException>(() => new NewMarketOrderRequest { Side = (EnSideType)99 });
        Assert.Throws<ValidationException>(() =>
            System.Text.Json.JsonSerializer.Deserialize<NewAlertRequest>("{\"Condition\":99,\"Type\":0}"));
    }

    [Fact]
    public void HistoryPosition_PairsOpenAndCloseRecords()
    {
        var open = new AccountHistory
        {
            Ticket = 10, DateTime = new DateTime(2024, 1, 2), OpenPrice = 1.1, Side = EnSideType.Sell,
            SymbolId = new SymbolId(3), SymbolName = "EURUSD", Amount = 2, PositionOpenCommission = 4, StopLoss = 1.2
        };
        var close = new AccountHistory
        {
            Ticket = 11, DateTime = new DateTime(2024, 1, 3), ClosePrice = 1.05, Amount = 2,
            Commission = 1, ProfitLoss = 100, TakeProfit = 1.0
        };

        // Id comes from the close ticket and OpenId from the open ticket. Side, open price and
        // stop loss are taken from the open record; close price, profit and take profit are taken
        // from the close.
        var pair = new HistoryPosition(open, close);

        Assert.Equal(11UL, pair.Id);
        Assert.Equal(10UL, pair.OpenId);
        Assert.Equal(EnSideType.Sell, pair.Side);
        Assert.Equal(1.1, pair.OpenPrice);
        Assert.Equal(1.05, pair.ClosePrice);
        Assert.Equal(100, pair.ProfitLoss);
        Assert.Equal(1.2, pair.StopLoss);
        Assert.Equal(1.0, pair.TakeProfit);

        open.OpenPrice = null;
        // Without an open price on the opening record, the constructor throws.
        Assert.Throws<ValidationException>(() => new HistoryPosition(open, close));
    }

    [Fact]
    public void AccountSummary_RecomputesEquityAndMarginFromOpenPositions()
    {
        var previous = new AccountSummary { AccountId = new AccountId(5001), Balance = 10000, Credit = 500, UsedMargin = 1000 };

        var withMargin = new AccountSummary(previous, profit: 250, commission: 10, swap: -5, usedMargin: 2000);
        // The expected numbers follow equity = 10000 + 500 + 250 − 10 − 5 = 10735, free margin =
        // 10735 − 2000 = 8735, and margin level = 10735 / 2000 × 100 = 536.75.
        Assert.Equal(10735, withMargin.Equity);
        Assert.Equal(8735, withMargin.FreeMargin);
        Assert.Equal(536.75, withMargin.MarginLevel);
        Assert.Equal(new AccountId(5001), withMargin.AccountId);

        // A caller that does not price margin passes 0 and keeps the last known used margin.
        var keepMargin = new AccountSummary(previous, 0, 0, 0, 0);
        Assert.Equal(1000, keepMargin.UsedMargin);
        // 1050 is equity 10500 over the kept used margin of 1000, times 100.
        Assert.Equal(1050, keepMargin.MarginLevel);

        var noMargin = new AccountSummary(new AccountSummary { Balance = 100 }, 0, 0, 0, 0);
        // With no used margin, the margin level is 0 rather than a division by zero.
        Assert.Equal(0, noMargin.MarginLevel);
    }

    [Fact]
    public void WebSocketEvent_ReadsTheServerEnvelope()
    {
        var evt = System.Text.Json.JsonSerializer.Deserialize<WebSocketEvent<Dictionary<string, int>>>(
            "{\"eventType\":3,\"eventOwner\":5001,\"subscriptionType\":1,\"value\":{\"id\":9}}")!;

        // eventType 3 maps to WebSocketConstants.Type.Delete, read from the same camelCase
        // envelope keys that EventStreams writes.
        Assert.Equal(WebSocketConstants.Type.Delete, evt.EventType);
        Assert.Equal(5001UL, evt.EventOwner);
        Assert.Equal(9, evt.Value!["id"]);
    }
}
