namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the sender types.
    /// </summary>
    public enum EnSenderType
    {
        /// <summary>
        /// Dealer.
        /// </summary>
        Dealer = 1,

        /// <summary>
        /// Client.
        /// </summary>
        Client = 2,

        /// <summary>
        /// System.
        /// </summary>
        System = 3
    }
}
