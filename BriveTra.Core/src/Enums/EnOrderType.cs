namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the order types.
    /// </summary>
    public enum EnOrderType
    {
        /// <summary>
        /// Market Order. Order to buy or sell an item immediately at the best available price in the market.
        /// </summary>
        Market = 0,

        /// <summary>
        /// Limit Order. Order to buy or sell an item at a specific price or better.
        /// </summary>
        Limit = 1,

        /// <summary>
        /// Stop Order. Order to buy or sell an item when it reaches a certain price level.
        /// </summary>
        Stop = 2,

        /// <summary>
        /// Stop Limit Order. Order to buy or sell an item when it reaches a certain price level, but only at a specific price or better.
        /// </summary>
        StopLimit = 3,

        /// <summary>
        /// Buy Limit Order.
        /// </summary>
        BuyLimit = 101,

        /// <summary>
        /// Buy Stop Order.
        /// </summary>
        BuyStop = 102,

        /// <summary>
        /// Sell Limit Order.
        /// </summary>
        SellLimit = -101,

        /// <summary>
        /// Sell Stop Order.
        /// </summary>
        SellStop = -102
    }
}
