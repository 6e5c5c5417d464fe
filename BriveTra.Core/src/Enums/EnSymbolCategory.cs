namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines symbol categories.
    /// </summary>
    public enum EnSymbolCategory
    {
        /// <summary>
        /// Forex market.
        /// </summary>
        Forex = 1,

        /// <summary>
        /// Crypto market.
        /// </summary>
        Crypto = 2,

        /// <summary>
        /// Metals market.
        /// </summary>
        Metals = 3,

        /// <summary>
        /// Energy market.
        /// </summary>
        Energy = 4,

        /// <summary>
        /// Indices market.
        /// </summary>
        Indices = 5,

        /// <summary>
        /// Stocks market.
        /// </summary>
        Stocks = 6,

        /// <summary>
        /// Commodities market.
        /// </summary>
        Commodities = 7,

        /// <summary>
        /// Bonds market.
        /// </summary>
        Bonds = 8,

        /// <summary>
        /// Futures market.
        /// </summary>
        Futures = 9,

        /// <summary>
        /// Others market.
        /// </summary>
        Others = 100
    }
}
