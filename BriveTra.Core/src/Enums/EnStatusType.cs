namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines status types.
    /// </summary>
    public enum EnStatusType
    {
        /// <summary>
        /// Pending.
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Filled.
        /// </summary>
        Filled = 1
    }
}
