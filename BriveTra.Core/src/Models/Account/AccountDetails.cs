using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account;

/// <summary>
/// One trading account of the client with its owner's name and its money figures
/// (POST /api/Accounts/AccountDetails).
/// </summary>
public class AccountDetails
{
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public string? FullName { get; set; }
    public EnTradingType TradingType { get; set; }
    public double Balance { get; set; }
    public double? FloatingProfitLoss { get; set; }
    public double? Equity { get; set; }
    public double? UsedMargin { get; set; }
    public double? FreeMargin { get; set; }
    public double? MarginLevel { get; set; }
    public double? Credit { get; set; }
}

/// <summary>
/// The v2 wire form of AccountDetails.
/// </summary>
public class AccountDetailsDto
{
    public AccountId AccountId { get; set; }
    public ClientId ClientId { get; set; }
    public string? FullName { get; set; }
    public EnTradingType TradingType { get; set; }
    public double Balance { get; set; }
    public double? FloatingProfitLoss { get; set; }
    public double? Equity { get; set; }
    public double? UsedMargin { get; set; }
    public double? FreeMargin { get; set; }
    public double? MarginLevel { get; set; }
    public double? Credit { get; set; }
}

/// <summary>
/// The v2 account summary (GET /api/v2/shared/Accounts/.../summary).
/// </summary>
public class AccountSummaryDto
{
    public AccountId AccountId { get; set; }
    public double Balance { get; set; }
    public double? FloatingProfitLoss { get; set; }
    public double? Equity { get; set; }
    public double? UsedMargin { get; set; }
    public double? FreeMargin { get; set; }
    public double? MarginLevel { get; set; }
    public double? Credit { get; set; }
}

/// <summary>
/// The v2 wire form of an account record.
/// </summary>
public class AccountDto
{
    public AccountId Id { get; set; }
    public ClientId ClientId { get; set; }
    public DateTime CreationDate { get; set; }
    public bool Locked { get; set; }
    public bool DonotLiquidate { get; set; }
    public bool DemoAccount { get; set; }
    public EnAccountType AccountType { get; set; }
    public EnTradingType TradingType { get; set; }
}

/// <summary>
/// Body of POST /api/Accounts/ClientAccounts (v1).
/// </summary>
public class AccountsRequest
{
    public ClientId ClientId { get; set; }
}

/// <summary>
/// Body of POST /api/Accounts/AccountSummary (v1).
/// </summary>
public class GetAccountSummaryRequest
{
    public AccountId Id { get; set; }
}

/// <summary>
/// Body of the v2 account statement report: the period and the texts the report prints.
/// </summary>
public class GetAccountStatementReportRequest
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string? FirstName { get; set; }
    public string? CompanyName { get; set; }
    public string? GmtOffset { get; set; }
}

/// <summary>
/// Body of the v2 withdrawal requisition.
/// </summary>
public class WithdrawalRequisitionRequest
{
    public decimal Amount { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyEmail { get; set; }
    public string? BankDetailsWalletAddress { get; set; }
}
