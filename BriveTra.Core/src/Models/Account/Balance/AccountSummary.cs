using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Balance;

/// <summary>
/// An account's money figures as the server reports them (or as recomputed from open positions).
/// </summary>
public class AccountSummary
{
    public AccountId AccountId { get; set; }
    public double Balance { get; set; }
    public double? Credit { get; set; }
    public double? Equity { get; set; }
    public double? UsedMargin { get; set; }
    public double? FreeMargin { get; set; }
    public double? MarginLevel { get; set; }
    public double? FloatingProfitLoss { get; set; }

    public AccountSummary()
    {
    }

    /// <summary>
    /// Recomputes the summary from the previous one and the open positions' totals: equity is
    /// balance + credit + profit + swap - commission. A usedMargin of 0 keeps the previous used
    /// margin (callers that do not price margin pass 0). Margin level is equity / used margin * 100,
    /// or 0 with no margin in use.
    /// </summary>
    public AccountSummary(AccountSummary previous, double profit, double commission, double swap, double usedMargin)
    {
        ArgumentNullException.ThrowIfNull(previous);

        AccountId = previous.AccountId;
        Balance = previous.Balance;
        Credit = previous.Credit;
        FloatingProfitLoss = profit;

        double equity = Math.Round(Balance + (Credit ?? 0) + profit + swap - commission, 2);
        double used = usedMargin > 0 ? usedMargin : previous.UsedMargin ?? 0;

        Equity = equity;
        UsedMargin = used;
        FreeMargin = Math.Round(equity - used, 2);
        MarginLevel = used > 0 ? Math.Round(equity / used * 100, 2) : 0;
    }
}
