namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the client types.
    /// </summary>
    public enum EnClientType
    {
        /// <summary>
        /// Client.
        /// </summary>
        Client = 1,

        /// <summary>
        /// Office
        /// </summary>
        Office = 2,

        /// <summary>
        /// Other Groups.
        /// </summary>
        OtherGroups = 3
    }
}
