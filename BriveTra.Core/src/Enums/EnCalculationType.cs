namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the symbol types that shows the calculations and formulas that a symbol uses.
    /// </summary>
    public enum EnCalculationType
    {
        /// <summary>
        /// Direct Symbols.
        /// </summary>
        Direct = 1,

        /// <summary>
        /// Indirect Symbols.
        /// </summary>
        Indirect = -1
    }
}
