/*
 * Checks the trading calculators against numbers worked out by hand. PositionCalculator is tested
 * end to end on one buy: it writes profit, current price and margin onto the position, and account
 * totals are summed over positions. ProfitCalculator and MarginCalculator are then tested one
 * method at a time, with conversion through a second rate, zero inputs and out-of-range inputs.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using Xunit;

namespace Tests.BriveTraTrading;

public class CalculatorTests
{
    /// <summary>
    /// A fresh symbol on each call, priced with 5 digits and a 100000 contract, so no test sees
    /// another test's changes.
    /// </summary>
    private static Symbol EurUsd() => new()
    {
        Id = new SymbolId(9101), Name = "T-EURUSD", Digits = 5, ContractSize = 100000,
        CalculationType = EnCalculationType.Direct,
        ReferenceSymbolCalculationType = EnReferenceSymbolCalculationType.Multiplication,
        Bid = 1.10500, Ask = 1.10520
    };

    [Fact]
    public void Position_GetsProfitAndMargin()
    {
        var calculator = new PositionCalculator(new ProfitCalculator(), new MarginCalculator(), SymbolRepository.Instance);
        var symbol = EurUsd();
        var parameters = new SymbolParameters
        {
            SymbolId = symbol.Id, SpreadType = EnSpreadType.Fixed, SpreadValue = 0,
            CloseCommissionType = EnCommissionType.PerLot, CloseCommissionValue = 7,
            InitialMarginType = EnInitialMarginType.Percentage, InitialMargin = 1,
            InitialMarginReferenceSymbolCalculationType = EnReferenceSymbolCalculationType.Multiplication
        };
        var buy = new Position { Id = new TicketId(1), Side = EnSideType.Buy, Amount = 1, OpenPrice = 1.10000, SymbolId = symbol.Id };

        // The bid is passed as the current price a Buy is valued at, and CurrentPrice is expected
        // to take it.
        calculator.CalculatePositionProfitLoss(buy, symbol.Bid, symbol, parameters, null!, null!);
        calculator.CalculatePositionMargin(buy, symbol, parameters, null!, null!);

        // 1 lot x 100000 x (1.10500 - 1.10000) = 500, less the 7 close commission.
        Assert.Equal(493, buy.ProfitLoss);
        Assert.Equal(1.105, buy.CurrentPrice);
        // 1% of 1.10000 x 100000 x 1 lot.
        Assert.Equal(1100, buy.UsedMargin);

        // Totals add profit and margin across positions: 493 − 3.25 = 489.75 and 1100 + 0.5 =
        // 1100.5.
        var totals = calculator.CalculateAccountTotals(new[] { buy, new Position { ProfitLoss = -3.25, UsedMargin = 0.5 } });
        Assert.Equal((489.75, 1100.5), totals);
    }

    [Fact]
    public void Profit_FollowsSideCalculationTypeAndConversion()
    {
        var profit = new ProfitCalculator();

        // A Sell loses as the price rises: −0.005 × 100000 = −500. In the JPY case below, 1.5 ×
        // 100000 = 150000 JPY and 150000 / 150 = 1000, so the first of the two conversion prices
        // is the one expected to apply. The indirect case works out to 100000 × (0.83333 − 0.8) ≈
        // 3333.33.
        Assert.Equal(-500, profit.CalculateProfitLoss(EnSideType.Sell, 1.10, 1.105, 1, 100000, 0, 0,
            EnCalculationType.Direct, EnReferenceSymbolCalculationType.Multiplication, 1, 1));
        // Quoted in JPY, converted to the account currency through USDJPY at 150.
        Assert.Equal(1000, profit.CalculateProfitLoss(EnSideType.Buy, 150.0, 151.5, 1, 100000, 0, 0,
            EnCalculationType.Direct, EnReferenceSymbolCalculationType.Division, 150, 150.02));
        // Indirect symbols move on the reciprocal of the price; a Buy still gains as the price rises.
        Assert.Equal(Math.Round(100000 * (1 / 1.20 - 1 / 1.25), 2), profit.CalculateProfitLoss(EnSideType.Buy, 1.20, 1.25, 1, 100000, 0, 0,
            EnCalculationType.Indirect, EnReferenceSymbolCalculationType.Multiplication, 1, 1));
        // A zero open price gives 0 rather than a profit from nothing, and an undefined
        // calculation type value of 0 throws.
        Assert.Equal(0, profit.CalculateProfitLoss(EnSideType.Buy, 0, 1.1, 1, 100000, 0, 0,
            EnCalculationType.Direct, EnReferenceSymbolCalculationType.Multiplication, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => profit.CalculateProfitLoss(EnSideType.Buy, 1.1, 1.2, 1, 100000, 0, 0,
            (EnCalculationType)0, EnReferenceSymbolCalculationType.Multiplication, 1, 1));
    }

    [Fact]
    public void CloseCommission_FollowsTheCommissionType()
    {
        var profit = new ProfitCalculator();
        var mult = EnReferenceSymbolCalculationType.Multiplication;

        // With 2 lots and a value of 5, per lot gives 5 × 2 = 10, per trade is a flat 5, and no
        // commission gives 0.
        Assert.Equal(0, profit.CalculateCloseCommission(EnCommissionType.NoCommission, 5, 100000, 2, 1.1, 1, mult));
        Assert.Equal(10, profit.CalculateCloseCommission(EnCommissionType.PerLot, 5, 100000, 2, 1.1, 1, mult));
        Assert.Equal(5, profit.CalculateCloseCommission(EnCommissionType.PerTrade, 5, 100000, 2, 1.1, 1, mult));
        // 0.01% of 2 x 100000 x 1.1.
        Assert.Equal(22, profit.CalculateCloseCommission(EnCommissionType.PercentOfTurnover, 0.01, 100000, 2, 1.1, 1, mult), 6);
    }

    [Fact]
    public void Ask_IsBuiltFromTheClientSpread()
    {
        var profit = new ProfitCalculator();

        // A spread of 20 points at 5 digits is 0.00020. Fixed adds it to the bid (1.10000 →
        // 1.10020), SourcePlus adds it to the source ask (1.10010 → 1.10030), and SourceMinus
        // subtracts it from the source ask (1.09990).
        Assert.Equal(1.10020, profit.CalculateAskWithSpread(EnSpreadType.Fixed, 20, 5, 1.10000, 1.10010), 5);
        Assert.Equal(1.10030, profit.CalculateAskWithSpread(EnSpreadType.SourcePlus, 20, 5, 1.10000, 1.10010), 5);
        Assert.Equal(1.09990, profit.CalculateAskWithSpread(EnSpreadType.SourceMinus, 20, 5, 1.10000, 1.10010), 5);
    }

    [Fact]
    public void Margin_FollowsTypeAndConversion_AndRefusesBadInputs()
    {
        var margin = new MarginCalculator();

        // Value margin is a flat 1000 per lot, so 2 lots give 2000.
        Assert.Equal(2000, margin.CalculateMargin(EnSideType.Buy, 2, EnInitialMarginType.Value,
            EnReferenceSymbolCalculationType.Multiplication, 1000, 1.1, 100000, 0, 0));
        // 1% of 150 x 100000 JPY, divided by USDJPY's bid for a sell.
        Assert.Equal(Math.Round(150000 / 149.98, 2), margin.CalculateMargin(EnSideType.Sell, 1, EnInitialMarginType.Percentage,
            EnReferenceSymbolCalculationType.Division, 1, 150, 100000, 150.02, 149.98));
        // Zero lots give zero margin, while a zero contract size throws.
        Assert.Equal(0, margin.CalculateMargin(EnSideType.Buy, 0, EnInitialMarginType.Value,
            EnReferenceSymbolCalculationType.Multiplication, 1000, 1.1, 100000, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => margin.CalculateMargin(EnSideType.Buy, 1, EnInitialMarginType.Value,
            EnReferenceSymbolCalculationType.Multiplication, 1000, 1.1, 0, 0, 0));

        // The level is the first argument over the second as a percentage, so 1500 / 1000 gives
        // 150, and a zero second argument gives 0 rather than a division by zero.
        Assert.Equal(150, margin.CalculateMarginLevel(1500, 1000));
        Assert.Equal(0, margin.CalculateMarginLevel(1500, 0));
        // A level equal to the stop-out threshold counts as a stop-out, and a zero second argument
        // gives no margin call.
        Assert.True(margin.IsStopOut(50, 50));
        Assert.False(margin.IsMarginCall(80, 0));
    }
}
