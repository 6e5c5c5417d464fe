namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the history types.
    /// </summary>
    public enum EnHistoryType
    {
        /// <summary>
        /// Normal account. Initial state.
        /// </summary>
        New = 0,

        /// <summary>
        /// Client get Deposit.
        /// </summary>
        Deposit = 1,

        /// <summary>
        /// Adjustment.
        /// </summary>
        Adjustment = 2,

        /// <summary>
        /// Client get Credit.
        /// </summary>
        CreditIn = 3,

        /// <summary>
        /// Client do Withdrawal.
        /// </summary>
        Withdrawal = 4,

        /// <summary>
        /// Client do Credit Out.
        /// </summary>
        CreditOut = 5,

        /// <summary>
        /// Sell Limit.
        /// </summary>
        SellLimit = 6,

        /// <summary>
        /// Buy Limit.
        /// </summary>
        BuyLimit = 7,

        /// <summary>
        /// Buy Stop.
        /// </summary>
        BuyStop = 8,

        /// <summary>
        /// Sell Stop.
        /// </summary>
        SellStop = 9,

        /// <summary>
        /// Close.
        /// </summary>
        Close = 10,

        /// <summary>
        /// SLTP.
        /// </summary>
        SLTP = 11,

        /// <summary>
        /// Delivery.
        /// </summary>
        Delivery = 12,

        /// <summary>
        /// Part of a position closed.
        /// </summary>
        PartialClose = 13
    }
}
