namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the alert condition types.
    /// </summary>
    public enum EnAlertConditions
    {
        /// <summary>
        /// The bid is greater than the price.
        /// </summary>
        BidGreater = 1,

        /// <summary>
        /// The bid is less than the price.
        /// </summary>
        BidLess = 2,

        /// <summary>
        /// The ask is greater than the price.
        /// </summary>
        AskGreater = 3,

        /// <summary>
        /// The ask is less than the price.
        /// </summary>
        AskLess = 4,

        /// <summary>
        /// The balance is greater than the value.
        /// </summary>
        BalanceGreater = 5,

        /// <summary>
        /// The balance is less than the value.
        /// </summary>
        BalanceLess = 6,

        /// <summary>
        /// The equity is greater than the value.
        /// </summary>
        EquityGreater = 7,

        /// <summary>
        /// The equity is less than the value.
        /// </summary>
        EquityLess = 8,
        /// <summary>
        /// These codes continue the sequence above. Their numbers are fixed, so do not renumber
        /// them.
        /// </summary>
        MarginLevelGreater = 9,
        MarginLevelLess = 10,
        /// <summary>
        /// This compares profit or loss against the value, where the bid and ask conditions above
        /// compare against a price.
        /// </summary>
        ProfitLossGreater = 11,
        ProfitLossLess = 12
    }
}
