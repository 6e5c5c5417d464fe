namespace BriveTra.Core.Enums
{
    /// <summary>
    /// State of a position's stop loss as the trade panel shows it.
    /// </summary>
    public enum EnSLStatus
    {
        /// <summary>
        /// The stop loss has not been changed.
        /// </summary>
        None = 0,

        /// <summary>
        /// The stop loss was set or moved.
        /// </summary>
        Modified = 1
    }
}
