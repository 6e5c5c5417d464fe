namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the users types.
    /// </summary>
    public enum EnUsersType
    {
        /// <summary>
        /// Dealer.
        /// </summary>
        Dealer = 1,

        /// <summary>
        /// Client.
        /// </summary>
        Client = 2
    }
}
