namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines trade types.
    /// </summary>
    public enum EnTradeType
    {
        /// <summary>
        /// Full trade open and close.
        /// </summary>
        FullTrade = 0,

        /// <summary>
        /// Just close trades.
        /// </summary>
        JustClose = 1
    }
}
