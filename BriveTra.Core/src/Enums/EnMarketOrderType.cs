namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the market order types.
    /// </summary>
    public enum EnMarketOrderType
    {
        /// <summary>
        /// Opening or closing a position at a specified price.
        /// </summary>
        AtPrice = 1,

        /// <summary>
        /// Opening or closing a position at the current market price.
        /// </summary>
        AtMarket = 2
    }
}
