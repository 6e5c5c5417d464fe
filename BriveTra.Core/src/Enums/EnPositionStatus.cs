namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the Position Statuses.
    /// </summary>
    public enum EnPositionStatus
    {
        /// <summary>
        /// Open.
        /// </summary>
        Open = 1,

        /// <summary>
        /// Closed.
        /// </summary>
        Closed = 2,

        /// <summary>
        /// Frozen.
        /// </summary>
        Frozen = 3,

        /// <summary>
        /// Closing.
        /// </summary>
        Closing = 4,

        /// <summary>
        /// Executing
        /// </summary>
        Executing = 5
    }
}
