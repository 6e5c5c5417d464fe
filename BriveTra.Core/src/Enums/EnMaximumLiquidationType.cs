namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the maximum liquidation types.
    /// </summary>
    public enum EnMaximumLiquidationType
    {
        /// <summary>
        /// None.
        /// </summary>
        None = 0,

        /// <summary>
        /// Liquidate and stop trade.
        /// </summary>
        LiquidateAndStopTrade = 1,

        /// <summary>
        /// Just stop trade.
        /// </summary>
        StopTrade = 2
    }
}
