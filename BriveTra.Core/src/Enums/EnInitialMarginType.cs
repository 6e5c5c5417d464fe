namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Types of Initial Margin.
    /// </summary>
    public enum EnInitialMarginType
    {
        /// <summary>
        /// Value.
        /// </summary>
        Value = 0,

        /// <summary>
        /// Percentage.
        /// </summary>
        Percentage = 1
    }
}
