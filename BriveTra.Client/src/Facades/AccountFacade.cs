using BriveTra.Account.Authentication;
using BriveTra.Account.Balance;
using BriveTra.Account.Parameters;
using BriveTra.Account.Profile;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Account.Sessions;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Client.Facades;

/// <summary>
/// Facade for account management operations including authentication, profiles, balances, and parameters
/// </summary>
public class AccountFacade
{
    private readonly AuthenticationService _authService;
    private readonly AccountService _accountService;
    private BalanceService _balanceService;
    private readonly GeneralParametersService _generalParamsService;
    private readonly SymbolParametersService _symbolParamsService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AccountFacade"/> class
    /// </summary>
    /// <param name="authService">The authentication service</param>
    /// <param name="accountService">The account service</param>
    /// <param name="balanceService">The balance service</param>
    /// <param name="generalParamsService">The general parameters service</param>
    /// <param name="symbolParamsService">The symbol parameters service</param>
    public AccountFacade(
        AuthenticationService authService,
        AccountService accountService,
        BalanceService balanceService,
        GeneralParametersService generalParamsService,
        SymbolParametersService symbolParamsService)
    {
        // Every dependency is checked at construction, so the members below dereference the
        // services without null checks.
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _balanceService = balanceService ?? throw new ArgumentNullException(nameof(balanceService));
        _generalParamsService = generalParamsService ?? throw new ArgumentNullException(nameof(generalParamsService));
        _symbolParamsService = symbolParamsService ?? throw new ArgumentNullException(nameof(symbolParamsService));
    }

    #region Authentication

    /// <summary>
    /// Gets a value indicating whether the user is authenticated
    /// </summary>
    public bool IsAuthenticated => _authService.IsAuthenticated;
    
    /// <summary>
    /// Gets the token expiry time
    /// </summary>
    public DateTime? TokenExpiryTime => _authService.TokenExpiryTime;

    /// <summary>
    /// Auto refresh is enabled unless the caller passes false. The response type is qualified in
    /// full to pick the Authentication model over other LoginResponse types reachable from the
    /// imported namespaces.
    /// </summary>
    public Task<Core.Models.Account.Authentication.LoginResponse> LoginAsync(
        string username,
        string password,
        bool enableAutoRefresh = true,
        CancellationToken cancellationToken = default)
    {
        return _authService.LoginAsync(username, password, enableAutoRefresh, cancellationToken);
    }

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        return _authService.LogoutAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the service's boolean result instead of throwing, so callers must check it to know
    /// whether the refresh succeeded.
    /// </summary>
    public Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        return _authService.RefreshTokenAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the service has no access token to give.
    /// </summary>
    public string? GetCurrentAccessToken()
    {
        return _authService.GetCurrentAccessToken();
    }

    public TokenInfo? GetTokenInfo()
    {
        return _authService.GetTokenInfo();
    }

    #endregion

    #region Account Balance

    /// <summary>
    /// Gets the account balance
    /// </summary>
    /// <returns>The account balance</returns>
    public Core.Models.Account.Balance.AccountSummary? GetAccountBalance()
    {
        return _balanceService.GetAccountBalance();
    }

    /// <summary>
    /// Sets the account balance
    /// </summary>
    /// <param name="value">The account balance</param>
    public void SetAccountBalance(Core.Models.Account.Balance.AccountSummary? value)
    {
        // A null value is ignored, so it does not reset the balance. Use ClearAccountBalance to
        // drop the cached summary.
        if (value != null)
        {
            _balanceService.SetAccountBalance(value);
        }
    }

    /// <summary>
    /// Gets the account balance with specific profit, commission, swap, and used margin
    /// </summary>
    /// <param name="profit">The profit</param>
    /// <param name="commission">The commission</param>
    /// <param name="swap">The swap</param>
    /// <param name="usedMargin">The used margin</param>
    /// <returns>The account balance</returns>
    public Core.Models.Account.Balance.AccountSummary GetAccountBalance(double profit, double commission, double swap, double usedMargin)
    {
        // Returns a non-null summary computed from the supplied profit, commission, swap and used
        // margin, whereas the parameterless overload returns whatever is cached and may be null.
        return _balanceService.GetAccountBalance(profit, commission, swap, usedMargin);
    }

    /// <summary>
    /// Updates account summary and syncs balance
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The updated account summary</returns>
    public async Task<Core.Models.Account.Balance.AccountSummary?> UpdateAccountSummaryAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        // The summary is fetched from the account service first and pushed into the balance
        // service only when it is not null. When the fetch returns null, the cached balance is
        // left as it was and null is returned to the caller.
        var summary = await _accountService.GetAccountSummaryAsync(accountId, cancellationToken);
        if (summary != null)
        {
            _balanceService.UpdateAccountSummary(summary);
        }
        return summary;
    }

    /// <summary>
    /// Clears the account balance
    /// </summary>
    public void ClearAccountBalance()
    {
        _balanceService.ClearAccountBalance();
    }

    #endregion

    #region Account Profile

    public Task<bool> ChangePasswordAsync(string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        return _accountService.ChangePasswordAsync(currentPassword, newPassword, cancellationToken);
    }

    public Task<bool> ResetPasswordAsync(string username, string email, CancellationToken cancellationToken = default)
    {
        return _accountService.ResetPasswordAsync(username, email, cancellationToken);
    }

    #endregion

    #region Parameters

    /// <summary>
    /// Gets the general parameters
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The general parameters</returns>
    public Task<GeneralParameters?> GetGeneralParametersAsync(CancellationToken cancellationToken = default)
    {
        // Passes false, so a cached value is returned without asking the server.
        return _generalParamsService.LoadGeneralParametersAsync(false, cancellationToken);
    }

    /// <summary>
    /// Gets the symbol parameters
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The symbol parameters</returns>
    public Task<List<SymbolParameters>?> GetSymbolParametersAsync(CancellationToken cancellationToken = default)
    {
        // Passes true, as RefreshSymbolParametersAsync does: each login loads the parameters of the
        // client logged in, not those cached for an earlier one.
        return _symbolParamsService.LoadSymbolParametersAsync(true, cancellationToken);
    }

    /// <summary>
    /// Refreshes the symbol parameters
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The symbol parameters</returns>
    public Task<List<SymbolParameters>?> RefreshSymbolParametersAsync(CancellationToken cancellationToken = default)
    {
        // Passes true to LoadSymbolParametersAsync, so the server is asked again.
        return _symbolParamsService.LoadSymbolParametersAsync(true, cancellationToken);
    }

    /// <summary>
    /// Gets the cached general parameters (synchronous)
    /// </summary>
    /// <returns>The cached general parameters</returns>
    public GeneralParameters? GetCachedGeneralParameters()
    {
        // Synchronous read that does not start a load, so it can run on the UI thread.
        return _generalParamsService.GetCachedGeneralParameters();
    }

    /// <summary>
    /// Gets all cached symbol parameters (synchronous)
    /// </summary>
    /// <returns>The cached symbol parameters</returns>
    public IEnumerable<SymbolParameters>? GetCachedSymbolParameters()
    {
        // Synchronous read that does not start a load.
        return _symbolParamsService.GetAllSymbolParameters();
    }
    
    /// <summary>
    /// Gets the symbol parameters for a specific symbol (synchronous)
    /// </summary>
    /// <returns>The cached symbol parameters</returns>
    public SymbolParameters? GetCachedSymbolParameters(SymbolId symbolId)
    {
        return _symbolParamsService.GetSymbolParameters(symbolId);
    }

    #endregion

    #region Client And accounts

    public Task<IReadOnlyList<Core.Models.Account.Profile.AccountInfo>> GetAccessibleAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccessibleAccountsAsync(cancellationToken);
    }

    /// <summary>
    /// Retrieves the accessible trading accounts (V2, flat shape).
    /// </summary>
    public Task<IReadOnlyList<AccountDto>> GetAccessibleAccountsV2Async(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccessibleAccountsV2Async(cancellationToken);
    }

    /// <summary>
    /// Retrieves the accessible trading accounts (V2, scoped to a specific client).
    /// </summary>
    public Task<IReadOnlyList<AccountDto>> GetAccessibleAccountsV2Async(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccessibleAccountsV2Async(clientId, cancellationToken);
    }

    /// <summary>
    /// Retrieves a specific account by ID
    /// </summary>
    /// <param name="accountId">The account identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Account information</returns>
    public Task<Core.Models.Account.Profile.AccountInfo> GetAccountAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountAsync(accountId, cancellationToken);
    }

    /// <summary>
    /// Retrieves a specific account by ID (V2, flat shape).
    /// </summary>
    public Task<AccountDto> GetAccountV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountV2Async(accountId, cancellationToken);
    }

    public Task<IReadOnlyList<AccountHistory>> GetAccountHistory(DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountHistory(from, to, cancellationToken);
    }

    /// <summary>
    /// Retrieves raw account history records from the V2 API (camelCase DTO).
    /// </summary>
    public Task<IReadOnlyList<AccountHistoryDto>> GetAccountHistoryV2Async(
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountHistoryV2Async(from, to, cancellationToken);
    }

    /// <summary>
    /// Retrieves account history for a specific account (V2 endpoint with filters).
    /// </summary>
    public Task<IReadOnlyList<AccountHistoryDto>> GetAccountHistoryV2Async(
        AccountId accountId,
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountHistoryV2Async(accountId, from, to, cancellationToken);
    }

    /// <summary>
    /// Retrieves financial summary and margin state for a specific account (V2).
    /// </summary>
    public Task<AccountSummaryDto> GetAccountSummaryV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountSummaryV2Async(accountId, cancellationToken);
    }

    /// <summary>
    /// Builds closed positions by pairing each Close record with the record whose ticket
    /// equals its OpenTicket. For example, a close with ticket 12 and OpenTicket 7 becomes one
    /// position only if ticket 7 is in the same history batch. Records of any other type serve only
    /// as possible opening records.
    /// </summary>
    public async Task<IReadOnlyList<Core.Models.Trading.Positions.HistoryPosition>> GetPositionHistory(DateTime from,
        DateTime to, CancellationToken cancellationToken = default)
    {
        var historyRecords = await _accountService.GetAccountHistory(from, to, cancellationToken);
        
        // Only close records drive the output, so a position that is still open never produces an
        // entry.
        var closeRecords = historyRecords.Where(static w => w.Type == EnHistoryType.Close)?.ToList();
        if (closeRecords == null)
            return [];

        // Every record is indexed by its own ticket so that each close record can find its opening
        // record in constant time. ToDictionary throws ArgumentException if two records share a
        // ticket, so this method assumes tickets are unique within the requested range.
        var records = historyRecords.ToDictionary(key => key.Ticket, value => value);
        List<Core.Models.Trading.Positions.HistoryPosition> position = [];
        foreach (var closeRecord in closeRecords)
        {
            // A close record with no OpenTicket looks up ticket 0. A close record whose opening
            // record falls outside the from/to range finds no match. In both cases the close
            // record is skipped, so a position closed inside the range but opened before it does
            // not appear in the result.
            if(records.TryGetValue(closeRecord.OpenTicket.GetValueOrDefault(), out var openRecord))
            {
                // Results follow the order of the close records in the history list, not the order
                // of the opening records.
                position.Add(new Core.Models.Trading.Positions.HistoryPosition(openRecord, closeRecord));
            }
        }
        return position;
    }

    /// <summary>
    /// Uses an exclusion list rather than an inclusion list. Every history type not named below is
    /// treated as an order, including Close and any type added to EnHistoryType later.
    /// Adding a new money or modification type to the enum therefore requires adding it here, or it
    /// will show up among the orders.
    /// </summary>
    public async Task<IReadOnlyList<AccountHistory>> GetHistoryOrders(DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        var historyRecords = await _accountService.GetAccountHistory(from, to, cancellationToken);
        
        // The four money types excluded here are exactly the ones GetHistoryTransactions includes,
        // and SLTP is the one GetHistorySLTP includes. Keep these three filters in step so
        // that a record type lands in only one history view.
        return historyRecords.Where(static w =>
            w.Type is not (EnHistoryType.SellLimit or EnHistoryType.BuyLimit or EnHistoryType.BuyStop or EnHistoryType.SellStop) &&
            w.Type != EnHistoryType.Deposit &&
            w.Type != EnHistoryType.Withdrawal &&
            w.Type is not (EnHistoryType.CreditIn or EnHistoryType.CreditOut) &&
            w.Type != EnHistoryType.Adjustment &&
            w.Type != EnHistoryType.PartialClose &&
            w.Type != EnHistoryType.SLTP
        ).ToList();

    }

    /// <summary>
    /// Returns only money movements: deposits, withdrawals, credits and commissions. Each of the
    /// history views calls GetAccountHistory separately, so showing all of them for one period
    /// fetches the same range several times.
    /// </summary>
    public async Task<IReadOnlyList<AccountHistory>> GetHistoryTransactions(DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        
        var historyRecords = await _accountService.GetAccountHistory(from, to, cancellationToken);
        
        return historyRecords.Where(static w =>
            w.Type == EnHistoryType.Deposit ||
            w.Type == EnHistoryType.Withdrawal ||
            w.Type is EnHistoryType.CreditIn or EnHistoryType.CreditOut ||
            w.Type == EnHistoryType.Adjustment
            ).ToList();
    }

    /// <summary>
    /// Returns only stop-loss/take-profit change records for the period.
    /// </summary>
    public async Task<IReadOnlyList<AccountHistory>> GetHistorySLTP(DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        var historyRecords = await _accountService.GetAccountHistory(from, to, cancellationToken);
        
        return historyRecords.Where(static w =>
            w.Type == EnHistoryType.SLTP
        ).ToList();
        
    }

    /// <summary>
    /// Retrieves detailed financial summaries for all accounts accessible by the current user
    /// </summary>
    public async Task<IReadOnlyList<Core.Models.Account.AccountDetails>> GetAccountsDetails(
        CancellationToken cancellationToken = default)
    {
        return await _accountService.GetAccountsDetails(cancellationToken);
    }

    /// <summary>
    /// Retrieves account details using V2 endpoint.
    /// </summary>
    public Task<IReadOnlyList<AccountDetailsDto>> GetAccountsDetailsV2Async(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountsDetailsV2Async(cancellationToken);
    }

    /// <summary>
    /// Retrieves account details using V2 endpoint scoped to a specific client.
    /// </summary>
    public Task<IReadOnlyList<AccountDetailsDto>> GetAccountsDetailsV2Async(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAccountsDetailsV2Async(clientId, cancellationToken);
    }

    /// <summary>
    /// Generates an account statement report.
    /// </summary>
    /// <param name="clientId">Client identifier.</param>
    /// <param name="accountId">Account identifier.</param>
    /// <param name="request">Report period/filter payload.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Backend response message.</returns>
    public Task<string> GenerateAccountStatementReportV2Async(
        ClientId clientId,
        AccountId accountId,
        GetAccountStatementReportRequest request,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GenerateAccountStatementReportV2Async(clientId, accountId, request, cancellationToken);
    }

    /// <summary>
    /// Retrieves client hierarchy.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Client hierarchy response.</returns>
    public Task<ClientHierarchyTreeResponse> GetClientHierarchyV2Async(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetClientHierarchyV2Async(cancellationToken);
    }

    /// <summary>
    /// Retrieves all clients.
    /// </summary>
    public Task<IReadOnlyList<ClientDTO>> GetClientsV2Async(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetClientsV2Async(cancellationToken);
    }

    /// <summary>
    /// Retrieves a specific client by ID.
    /// </summary>
    public Task<ClientDTO> GetClientV2Async(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetClientV2Async(clientId, cancellationToken);
    }

    /// <summary>
    /// Retrieves deals for order ticket.
    /// </summary>
    public Task<IReadOnlyList<DealDto>> GetDealsByTicketV2Async(
        ulong ticketId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetDealsByTicketV2Async(ticketId, cancellationToken);
    }

    /// <summary>
    /// Retrieves deals for account.
    /// </summary>
    public Task<IReadOnlyList<DealDto>> GetDealsByAccountV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetDealsByAccountV2Async(accountId, cancellationToken);
    }

    /// <summary>
    /// Retrieves a specific account group by ID.
    /// </summary>
    public Task<GroupDto> GetGroupV2Async(
        ulong groupId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetGroupV2Async(groupId, cancellationToken);
    }

    /// <summary>
    /// Retrieves client sessions (paginated).
    /// </summary>
    public Task<IReadOnlyList<ClientSessionDto>> GetClientSessionsV2Async(
        int page = 1,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetClientSessionsV2Async(page, limit, cancellationToken);
    }

    /// <summary>
    /// Disconnects active session by session ID.
    /// </summary>
    public Task<DisconnectSessionResponseV2> DisconnectClientSessionV2Async(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.DisconnectClientSessionV2Async(sessionId, cancellationToken);
    }

    /// <summary>
    /// Retrieves money transaction by ticket.
    /// </summary>
    public Task<MoneyTransactionDto> GetMoneyTransactionByTicketV2Async(
        ulong ticketId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetMoneyTransactionByTicketV2Async(ticketId, cancellationToken);
    }

    /// <summary>
    /// Retrieves money transactions for account.
    /// </summary>
    public Task<IReadOnlyList<MoneyTransactionDto>> GetMoneyTransactionsByAccountV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetMoneyTransactionsByAccountV2Async(accountId, cancellationToken);
    }

    /// <summary>
    /// Retrieves office by ID.
    /// </summary>
    public Task<OfficeDto> GetOfficeV2Async(
        ulong officeId,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetOfficeV2Async(officeId, cancellationToken);
    }

    /// <summary>
    /// Retrieves offices by parent IDs.
    /// </summary>
    public Task<IReadOnlyList<OfficeDto>> GetOfficesByParentV2Async(
        IEnumerable<ulong> parentIds,
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetOfficesByParentV2Async(parentIds, cancellationToken);
    }

    /// <summary>
    /// Retrieves all symbol groups.
    /// </summary>
    public Task<IReadOnlyList<Core.Models.Market.Symbols.SymbolsGroupDto>> GetAllSymbolsGroupsV2Async(
        CancellationToken cancellationToken = default)
    {
        return _accountService.GetAllSymbolsGroupsV2Async(cancellationToken);
    }

    /// <summary>
    /// Submits withdrawal requisition.
    /// </summary>
    public Task<string> SubmitWithdrawalRequisitionV2Async(
        AccountId accountId,
        WithdrawalRequisitionRequest request,
        CancellationToken cancellationToken = default)
    {
        return _accountService.SubmitWithdrawalRequisitionV2Async(accountId, request, cancellationToken);
    }

    public async Task<Core.Models.Account.AccountDetails> GetActiveAccountDetails(
        CancellationToken cancellationToken = default)
    {
        return await _accountService.GetActiveAccountDetails(cancellationToken);
    }

    /// <summary>
    /// A null profile is passed through to the service as null.
    /// </summary>
    public void SetCurrentProfile(Core.Models.Account.Profile.Client? profile)
    {
        _accountService.SetCurrentProfile(profile);
    }

    /// <summary>
    /// Sets the account that calls relying on the current account, such as GetActiveAccountDetails,
    /// refer to in the account service.
    /// </summary>
    public void SetCurrentAccountId(AccountId accountId)
    {
        _accountService.SetCurrentAccountId(accountId);
    }

    public AccountId? GetCurrentAccountId()
    {
        return _accountService.GetCurrentAccountId();
    }

    /// <summary>
    /// Clears the profile through the account service. The cached balance is separate and is
    /// cleared only by ClearAccountBalance.
    /// </summary>
    public void ClearCurrentProfile()
    {
        _accountService.ClearProfile();
    }

    #endregion
}
