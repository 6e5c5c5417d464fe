namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the order action types.
    /// </summary>
    public enum EnOrderAction
    {
        /// <summary>
        /// New order action.
        /// </summary>
        New = 1,

        /// <summary>
        /// Close order action.
        /// </summary>
        Close = 2,

        /// <summary>
        /// Delivery order action.
        /// </summary>
        Delivery = 3
    }
}
