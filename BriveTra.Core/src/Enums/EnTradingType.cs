namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the accounts trading types.
    /// </summary>
    public enum EnTradingType
    {
        /// <summary>
        /// Physical Trader.
        /// </summary>
        PhysicalTrader = 0,

        /// <summary>
        /// Margin Trader.
        /// </summary>
        MarginTrader = 1,

        /// <summary>
        /// Exchange Trader.
        /// </summary>
        ExchangeTrader = 2
    }
}
