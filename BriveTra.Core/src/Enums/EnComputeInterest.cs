namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the types of interest computation.
    /// </summary>
    public enum EnComputeInterest
    {
        /// <summary>
        /// Compute interest when open positions.
        /// </summary>
        WhenOpenPositions = 0,

        /// <summary>
        /// Compute interest when close positions.
        /// </summary>
        WhenClosePositions = 1
    }
}
