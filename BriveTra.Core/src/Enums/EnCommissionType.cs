namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines commission calculation type for the orders.
    /// </summary>
    public enum EnCommissionType
    {
        /// <summary>
        /// Data item has zero commission.
        /// </summary>
        NoCommission = 0,

        /// <summary>
        /// Data item has commission equal to a percentage of turnover value.
        /// </summary>
        PercentOfTurnover = 1,

        /// <summary>
        /// Data item has commission equal to some amount in money.
        /// </summary>
        PerLot = 2,

        /// <summary>
        /// Data item has commission equal to some amount in money for each side.
        /// </summary>
        PerTrade = 3
    }
}
