namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the reference symbol calculation types.
    /// </summary>
    public enum EnReferenceSymbolCalculationType
    {
        /// <summary>
        /// Multiplication formula.
        /// </summary>
        Multiplication = 1,

        /// <summary>
        /// Division formula.
        /// </summary>
        Division = -1
    }
}
