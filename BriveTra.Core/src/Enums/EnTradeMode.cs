namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines symbol trade modes.
    /// </summary>
    public enum EnTradeMode
    {
        /// <summary>
        /// Both buy and sell trades are allowed.
        /// </summary>
        BuySellMode = 0,

        /// <summary>
        /// Only buy trades are allowed.
        /// </summary>
        BuyOnlyMode = 1,

        /// <summary>
        /// Fixing.
        /// </summary>
        BuyFixing = 2
    }
}
