namespace BriveTra.Core.Models.Trading.History;

/// <summary>
/// Represents the type of a money transaction in a trading account or wallet.
/// </summary>
public enum MoneyTransactionType : int
{
    Deposit = 1,
    Withdrawal = 2,
    CreditIn = 3,
    /// <summary>
    /// Negative values mark reversals; credit out is credit in negated.
    /// </summary>
    CreditOut = -3,
    Adjustment = -1,
}
