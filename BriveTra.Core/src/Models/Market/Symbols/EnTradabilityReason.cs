namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Represents the reasons why a trade might not be executable in the market.
/// </summary>
public enum EnTradabilityReason
{
    /// <summary>
    /// The trade is allowed and can proceed.
    /// </summary>
    Allowed = 0,

    /// <summary>
    /// The specified symbol could not be found in the trading platform.
    /// </summary>
    SymbolNotFound,

    /// <summary>
    /// The requested trade volume is invalid for the specified symbol.
    /// </summary>
    VolumeInvalid,

    /// <summary>
    /// The requested trade volume is below the minimum allowed volume for the symbol.
    /// </summary>
    VolumeBelowMinimum,

    /// <summary>
    /// The requested trade volume exceeds the maximum allowed volume for the symbol.
    /// </summary>
    VolumeAboveMaximum,

    /// <summary>
    /// The requested trade volume does not comply with the required volume step for the symbol.
    /// </summary>
    VolumeNotMultipleOfStep,

    /// <summary>
    /// The market for the symbol is currently closed based on its trading hours.
    /// </summary>
    MarketClosed,

    /// <summary>
    /// The current trade status of the symbol prevents trading.
    /// </summary>
    TradeStatusClosed,

    /// <summary>
    /// The specified trade side is not permitted by the current trade mode for the symbol.
    /// </summary>
    SideNotAllowedByTradeMode,

    /// <summary>
    /// The symbol's trade type is restricted to only allow closing positions, not opening new ones.
    /// </summary>
    TradeTypeJustClose,

    /// <summary>
    /// The account equity is non-positive, preventing new trades.
    /// </summary>
    EquityNonPositive,
}
