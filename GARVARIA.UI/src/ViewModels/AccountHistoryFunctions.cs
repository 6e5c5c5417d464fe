using BriveTra.Core.Enums;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Record-type groups of the account history.
/// </summary>
public static class AccountHistoryFunctions
{
    /// <summary>Cash movements: deposits, withdrawals, credit in/out and balance adjustments.</summary>
    public static bool IsTransactionType(EnHistoryType type) => type is EnHistoryType.Deposit
        or EnHistoryType.Withdrawal or EnHistoryType.CreditIn or EnHistoryType.CreditOut or EnHistoryType.Adjustment;
}

