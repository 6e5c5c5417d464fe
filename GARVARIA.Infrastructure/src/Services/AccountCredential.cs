using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// The saved account list in accounts.dat, with the account used last.
/// </summary>
public class AccountsStorage
{
    public List<AccountCredential> Accounts { get; set; } = new();
    public string? LastActiveLogin { get; set; }
    public string? LastActiveServer { get; set; }
}

/// <summary>
/// One saved login: the password is stored as AccountsManagerService encodes it.
/// </summary>
public class AccountCredential
{
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public ClientId ClientId { get; set; }
    public DateTime LastLoginTime { get; set; }
    public bool IsActive { get; set; }
}
