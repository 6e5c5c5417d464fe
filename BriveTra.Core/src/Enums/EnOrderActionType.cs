namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the order action types.
    /// </summary>
    public enum EnOrderActionType
    {
        /// <summary>
        /// New.
        /// </summary>
        New = 1,

        /// <summary>
        /// Close.
        /// </summary>
        Close = 2,

        /// <summary>
        /// Delivery.
        /// </summary>
        Delivery = 3
    }
}
