namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the Pending Order types.
    /// </summary>
    public enum EnPendingType
    {
        /// <summary>
        /// Buy Limit.
        /// </summary>
        BuyLimit = 1,

        /// <summary>
        /// Sell Limit.
        /// </summary>
        SellLimit = -1,

        /// <summary>
        /// Buy Stop.
        /// </summary>
        BuyStop = 2,

        /// <summary>
        /// Sell Stop.
        /// </summary>
        SellStop = -2
    }
}
