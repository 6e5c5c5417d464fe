using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Balance;

/// <summary>
/// Balance of one account, as IAccountService.GetBalanceAsync returns it.
/// </summary>
public class AccountBalance
{
    public AccountId AccountId { get; set; }
    public double Balance { get; set; }
}
