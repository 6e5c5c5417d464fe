using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

/// <summary>
/// A trading account the client can open (v1 form).
/// </summary>
public class AccountInfo
{
    public AccountId Id { get; set; }
    public ClientId ClientId { get; set; }
    public DateTime? CreationDate { get; set; }
    public bool Locked { get; set; }
    public bool DonotLiquidate { get; set; }
    public bool DemoAccount { get; set; }
    public EnAccountType AccountType { get; set; }
    public EnTradingType TradingType { get; set; }
}

/// <summary>
/// Body of a password change.
/// </summary>
public class ChangePasswordRequest
{
    public ClientId ClientId { get; set; }
    public string OldPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
}
