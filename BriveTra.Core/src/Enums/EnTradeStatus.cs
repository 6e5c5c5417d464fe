namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines trade statuses.
    /// </summary>
    public enum EnTradeStatus
    {
        /// <summary>
        /// Open.
        /// </summary>
        Open = 0,

        /// <summary>
        /// Close.
        /// </summary>
        Close = 1
    }
}
