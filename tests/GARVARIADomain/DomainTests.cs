/*
 * Checks MarketSymbol's batched change notifications and its daily change, and checks that a Brand
 * runtime override holds until it is set to blank.
 */
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using Xunit;

namespace Tests.GARVARIADomain;

public class DomainTests
{
    [Fact]
    public void Market_watch_row_raises_each_changed_price_once_when_the_batch_ends()
    {
        var symbol = new MarketSymbol { Digits = 5 };
        var raised = new List<string>();
        symbol.PropertyChanged += (_, e) => raised.Add(e.PropertyName!);

        // Between BeginUpdate and EndUpdate no PropertyChanged fires. EndUpdate then raises each
        // changed value once: bid 1.1001 and ask 1.1002 give a spread of 0.0001, and with Digits 5
        // the bid text is 1.10010.
        symbol.BeginUpdate();
        symbol.SetBidFast(1.1);
        symbol.SetAskFast(1.1002);
        symbol.SetBidFast(1.1001);
        Assert.Empty(raised);
        symbol.EndUpdate();

        Assert.Equal(new[] { "Bid", "BidText", "Ask", "AskText", "Spread", "SpreadText" }, raised);
        Assert.Equal("1.10010", symbol.BidText);
        Assert.Equal(0.0001, symbol.Spread, 9);
    }

    [Fact]
    public void Market_watch_row_daily_change_follows_each_new_bid_against_the_open()
    {
        var symbol = new MarketSymbol { OpenPrice = 1.1 };
        var raised = new List<string>();
        symbol.PropertyChanged += (_, e) => raised.Add(e.PropertyName!);

        symbol.BeginUpdate();
        // Daily change is a percent against the open: (1.111 - 1.1) / 1.1 × 100 = 1.0. For a bid
        // of 1.122 the same formula gives 2.0.
        symbol.SetBidFast(1.111);
        symbol.EndUpdate();

        Assert.Equal(1.0, symbol.DailyChange, 9);
        Assert.Contains("DailyChangeText", raised);

        // A row off screen takes its prices silently, and its daily change too.
        symbol.UpdatePriceSilent(1.122, 1.1222, null, null, DateTime.UtcNow);
        Assert.Equal(2.0, symbol.DailyChange, 9);
    }

    [Fact]
    public void Brand_runtime_override_wins_until_it_is_cleared()
    {
        var embedded = Brand.Copyright;

        Brand.SetRuntimeOverride("Copyright", "Copyright (c) Tests");
        Assert.Equal("Copyright (c) Tests", Brand.Copyright);

        // A whitespace-only override counts as cleared, so the embedded value comes back.
        Brand.SetRuntimeOverride("Copyright", "  ");
        Assert.Equal(embedded, Brand.Copyright);
    }
}
