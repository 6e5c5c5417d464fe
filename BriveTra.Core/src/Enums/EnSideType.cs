namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines trade types.
    /// </summary>
    public enum EnSideType
    {
        /// <summary>
        /// Buy.
        /// </summary>
        Buy = 1,

        /// <summary>
        /// Sell.
        /// </summary>
        Sell = -1
    }
}
