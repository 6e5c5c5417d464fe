namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the order (market and pending) sides.
    /// </summary>
    public enum EnOrderSide
    {
        /// <summary>
        /// Buy side.
        /// </summary>
        Buy = 1,

        /// <summary>
        /// Sell side.
        /// </summary>
        Sell = -1
    }
}
