using System.ComponentModel.DataAnnotations;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Account.DemoAccounts;

/// <summary>
/// Custom request model for demo account creation (no username)
/// API: POST /api/DemoAccounts/CreateWithoutUsername
/// </summary>
public sealed class DemoAccountRequest
{
    [Required]
    public string Name { get; set; }

    [Required]
    public string Country { get; set; }

    [Required]
    public string Address { get; set; }

    /// <summary>
    /// Required has no effect on a ulong since it is never null; zero is rejected in
    /// ValidateRequest.
    /// </summary>
    [Required]
    public ulong Deposit { get; set; }

    [Required]
    public string Email { get; set; }

    [Required]
    public string Phone { get; set; }
}

/// <summary>
/// Demo account response
/// </summary>
public sealed class DemoAccountResponse
{
    public ClientId ClientID { get; set; }
    public AccountId AccountID { get; set; }
    /// <summary>
    /// The response uses FirstName while the request uses Name.
    /// </summary>
    public string FirstName { get; set; }  // API: FirstName (not Name)
    public string UserName { get; set; }
    public string Password { get; set; }
    public string InvestorPassword { get; set; }
    public string Email { get; set; }
}
