namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the minimum liquidation types.
    /// </summary>
    public enum EnMinimumLiquidationType
    {
        /// <summary>
        /// Based on equity.
        /// </summary>
        Equity = 0,

        /// <summary>
        /// Based on margin level.
        /// </summary>
        MarginLevel = 1
    }
}
