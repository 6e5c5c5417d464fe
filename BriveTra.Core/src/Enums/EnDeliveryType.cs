namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the delivery types for the orders.
    /// </summary>
    public enum EnDeliveryType
    {
        /// <summary>
        /// No delivery.
        /// </summary>
        None = 0,

        /// <summary>
        /// Normal delivery.
        /// </summary>
        Normal = 1,

        /// <summary>
        /// Fixing delivery.
        /// </summary>
        Fixing = 2
    }
}
