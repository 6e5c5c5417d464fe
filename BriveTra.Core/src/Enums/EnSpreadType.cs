namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines spread calculation types.
    /// </summary>
    public enum EnSpreadType
    {
        /// <summary>
        /// The spread value is constant for any data item. To calculate the final Ask price, the spread must be converted to points and added to the raw Ask price in the base currency.
        /// </summary>
        Fixed = 0,

        /// <summary>
        /// The spread value is equal to the difference between Ask and Bid raw prices in the base currency. To calculate the final Ask price, the spread must be converted to points and added to the raw Ask price in the base currency.
        /// </summary>
        SourcePlus = 1,

        /// <summary>
        /// The spread value is equal to the difference between Ask and Bid raw prices in the base currency. To calculate the final Ask price, the spread must be converted to points and subtracted from the raw Ask price in the base currency.
        /// </summary>
        SourceMinus = 2
    }
}
