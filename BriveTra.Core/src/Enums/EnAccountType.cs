namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the accounts type.
    /// </summary>
    public enum EnAccountType
    {
        /// <summary>
        /// A normal account.
        /// </summary>
        NormalAccount = 1,

        /// <summary>
        /// A coverage account.
        /// </summary>
        CoverageAccount = 2
    }
}
