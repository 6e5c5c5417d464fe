namespace BriveTra.Account.Profile;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using BriveTra.Core.Exceptions;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Infrastructure.Logging;
using BriveTra.Core.Models.Account.Sessions;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Trading.History;

using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Enums;


public sealed class AccountService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;
    private readonly PasswordService _passwordService;
    private readonly ProfileManager _profileManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="AccountService"/> class.
    /// </summary>
    /// <param name="apiClient">REST API client responsible for communicating with the BriveTra API.</param>
    public AccountService(IRestApiClient apiClient)
    {
        // The client is required; the password service below reuses the same instance.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        // The profile manager is a process-wide singleton, so profile and current-account state is
        // shared with every other holder of ProfileManager.Instance.
        _profileManager = ProfileManager.Instance;
        _passwordService = new PasswordService(apiClient);
        _logger = LogManager.Instance.GetLogger("AccountService");
    }

    /// <summary>
    /// Gets the currently stored client profile.
    /// </summary>
    /// <returns>The current <see cref="Client"/> object or <see langword="null"/> if no profile exists in memory.</returns>
    public Client? GetCurrentProfile()
    {
        return _profileManager.GetCurrentProfile();
    }

    /// <summary>
    /// Stores the specified client profile as the current in-memory profile.
    /// </summary>
    /// <param name="profile">The client profile to store.</param>
    public void SetCurrentProfile(Client profile)
    {
        _profileManager.SetCurrentProfile(profile);
    }

    /// <summary>
    /// Updates the current in-memory client profile with new profile data.
    /// </summary>
    /// <param name="profile">The updated client profile.</param>
    public void UpdateProfile(Client profile)
    {
        _profileManager.UpdateProfile(profile);
    }

    /// <summary>
    /// Clears the current in-memory client profile.
    /// </summary>
    public void ClearProfile()
    {
        _profileManager.ClearCurrentProfile();
    }

    /// <summary>
    /// Changes the password of the currently authenticated user account.
    /// </summary>
    /// <param name="currentPassword">The user's current password.</param>
    /// <param name="newPassword">The desired new password.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns><see langword="true"/> if the password was changed successfully; otherwise <see langword="false"/>.</returns>
    public async Task<bool> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        return await _passwordService.ChangePasswordAsync(
            currentPassword,
            newPassword,
            cancellationToken);
    }

    public async Task<bool> ResetPasswordAsync(
        string username,
        string email,
        CancellationToken cancellationToken = default)
    {
        return await _passwordService.ResetPasswordAsync(username, email, cancellationToken);
    }
    /// <summary>
    /// Validates whether the specified password satisfies the basic password validation rules.
    /// </summary>
    /// <param name="password">The password to validate.</param>
    /// <returns><see langword="true"/> if the password is valid; otherwise <see langword="false"/>.</returns>
    public bool ValidatePassword(string password)
    {
        return _passwordService.ValidatePassword(password);
    }

    /// <summary>
    /// Validates the password strength and returns a detailed validation result.
    /// </summary>
    /// <param name="password">The password to evaluate.</param>
    /// <param name="message">Outputs a human-readable explanation of the validation result.</param>
    /// <returns><see langword="true"/> if the password passes validation; otherwise <see langword="false"/>.</returns>
    public bool ValidatePasswordStrength(string password, out string message)
    {
        return _passwordService.ValidatePasswordStrength(password, out message);
    }

    /// <summary>
    /// Gets the username of the currently authenticated client.
    /// </summary>
    /// <returns>The current username or an empty string if no profile exists.</returns>
    public string GetCurrentUsername()
    {
        return _profileManager.GetCurrentUsername();
    }

    /// <summary>
    /// Gets the unique identifier of the currently authenticated client.
    /// </summary>
    /// <returns>The client ID or 0 if no profile exists.</returns>
    public ClientId GetCurrentUserId()
    {
        return _profileManager.GetCurrentUserId();
    }

    /// <summary>
    /// Indicates whether a current client profile exists in memory.
    /// </summary>
    /// <returns><see langword="true"/> if a profile exists; otherwise <see langword="false"/>.</returns>
    public bool HasCurrentProfile()
    {
        return _profileManager.HasCurrentProfile();
    }

    /// <summary>
    /// Retrieves all accounts associated with the authenticated client from the Web API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A list of <see cref="AccountInfo"/> objects representing all accounts linked to the client.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the client identifier has not been resolved through
    /// <see cref="ProfileManager"/> before attempting the API request.
    /// </exception>
    /// <remarks>
    /// The method performs a POST request to:
    /// <list type="number">
    /// <item><description><c>/api/Accounts/All</c></description></item>
    /// </list>
    /// The request body contains the authenticated client's identifier wrapped
    /// in a request envelope.
    /// </remarks>
    public async Task<IReadOnlyList<AccountInfo>> GetAccessibleAccountsAsync(CancellationToken cancellationToken = default)
    {
        ClientId clientId = _profileManager.GetCurrentUserId();

        // Zero is the value GetCurrentUserId yields when no profile is loaded. Checking here stops
        // both the V2 call and the V1 body from being sent for an unidentified user.
        if (clientId.Value == 0)
            throw new InvalidOperationException("ClientId is not available for the current user.");

        // ── V2 shared gateway path ─────────────────────────────────────────────────
        try
        {
            // Goes through the public V2 method, which runs ValidateClientId again. A negative id
            // passes the zero check above but fails there with a ValidationException, and that
            // exception does not trigger fallback.
            IReadOnlyList<AccountDto> accountDtos = await GetAccessibleAccountsV2Async(clientId, cancellationToken);
            // V2 DTOs are mapped to the V1 model, so callers see one type whichever route
            // answered.
            List<AccountInfo> mapped = accountDtos.Select(d => MapAccountDtoToInfo(d)).ToList();
            _logger.Info($"V2 GetAccessibleAccounts returned {mapped.Count} accounts.");
            return mapped;
        }
        catch (Exception ex) when (IsV2EndpointMissingForAccounts(ex))
        {
            _logger.Warning($"V2 accounts endpoint not available, falling back to V1. {ex.Message}");
        }

        // ── V1 legacy fallback ────────────────────────────────────────────────────
        AccountsRequest requestBody = new() { ClientId = clientId };
        List<AccountInfo>? response = await _apiClient
            .PostAsync<object, List<AccountInfo>>(
                "/api/Accounts/All",
                requestBody,
                cancellationToken);

        // A null V1 body is reported as an empty list rather than an exception. Callers therefore
        // cannot tell "no accounts" from "request failed" except by the log.
        if (response is null)
        {
            _logger.Warning("Failed to load accounts for current user.");
            return Array.Empty<AccountInfo>();
        }

        _logger.Info($"Loaded {response.Count} accounts for current user (V1 fallback).");
        return response;
    }

    /// <summary>
    /// Fetches a single account by its unique <see cref="AccountId"/> from the BriveTra V2 API.
    /// Falls back to the V1 endpoint automatically when the V2 route is not available.
    /// </summary>
    /// <param name="accountId">Unique identifier of the account to retrieve.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// The <see cref="AccountInfo"/> model when the account exists,
    /// or <see langword="null"/> when no matching account is found.
    /// </returns>
    public async Task<AccountInfo?> GetAccountAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        // ── V2 shared gateway path ─────────────────────────────────────────────────
        try
        {
            // The V2 method returns null for 404, for an empty success payload and for a missing
            // account. Only exceptions reach the fallback, so a V2 "not found" never retries on
            // V1.
            AccountDto? accountDto = await GetAccountV2Async(accountId, cancellationToken);
            return accountDto is null ? null : MapAccountDtoToInfo(accountDto);
        }
        catch (Exception ex) when (IsV2EndpointMissingForAccounts(ex))
        {
            _logger.Warning($"V2 account-by-id endpoint not available, falling back to V1. {ex.Message}");
        }

        // ── V1 legacy fallback ────────────────────────────────────────────────────
        AccountInfo? response = await _apiClient.PostAsync<object, AccountInfo>(
            "/api/Accounts/Account",
            new { Id = accountId },
            cancellationToken);

        if (response is null)
        {
            _logger.Warning("Failed to load accounts for current user.");
            return null;
        }

        return response;
    }

    // ------------------------------------------------------------------ //
    // Helpers (private)                                                   //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Maps a V2 <see cref="AccountDto"/> payload to the V1 <see cref="AccountInfo"/> model.
    /// </summary>
    private static AccountInfo MapAccountDtoToInfo(AccountDto dto) => new()
    {
        Id                          = dto.Id,
        ClientId                    = dto.ClientId,
        CreationDate                = dto.CreationDate == default ? null : dto.CreationDate,
        Locked                      = dto.Locked,
        DonotLiquidate              = dto.DonotLiquidate,
        DemoAccount                 = dto.DemoAccount,
        AccountType                 = dto.AccountType,
        TradingType                 = dto.TradingType
    };

    /// <summary>
    /// Returns <see langword="true"/> when the exception indicates that the V2 accounts
    /// endpoint is not available (404) and the caller should fall back to the V1 endpoint.
    /// </summary>
    private static bool IsV2EndpointMissingForAccounts(Exception ex)
    {
        // A missing endpoint is represented as a ConnectionException.
        if (ex is ConnectionException)
            return true;

        // Also treat any HTTP 404-like messages as a fallback trigger.
        string message = ex.Message ?? string.Empty;
        // A 404 that BuildHttpException turns into a ValidationException carries "(HTTP 404)" in
        // its message, so it still falls back through this text check even though it is not a
        // ConnectionException.
        return message.Contains("404", StringComparison.Ordinal)
               || message.Contains("Not Found", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Unexpected HTTP status 404", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retrieves historical account balance/equity snapshots from the Web API for the specified date range.
    /// </summary>
    /// <param name="from">The start date of the history query (inclusive).</param>
    /// <param name="to">The end date of the history query (inclusive).</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A read-only list of <see cref="AccountHistory"/> snapshots ordered by the server.
    /// </returns>
    public async Task<IReadOnlyList<AccountHistory>> GetAccountHistory(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        // The account id comes from the profile manager and may be null when no account is
        // selected. It is sent as is, with no V2 path and no validation.
        List<AccountHistory>? response = await _apiClient.PostAsync<object, List<AccountHistory>>(
            "/api/Accounts/History",
            new { From = from, To = to, AccountId = _profileManager.GetCurrentAccountId() },
            cancellationToken);

        if (response == null)
        {
            _logger.Warning("Failed to load accounts for current user.");
            return Array.Empty<AccountHistory>();
        }

        return response;
    }
    /// <summary>
    /// Retrieves detailed information for all accounts belonging to the authenticated client from the Web API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A list of <see cref="AccountDetails"/> objects containing balance, equity, margin,
    /// floating profit/loss and other runtime metrics for each account.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the client identifier has not been resolved through <see cref="ProfileManager"/>.
    /// </exception>
    /// <remarks>
    /// The method performs a POST request to:
    /// <list type="number">
    /// <item><description><c>/api/Accounts/AccountDetails</c></description></item>
    /// </list>
    /// </remarks>
    public async Task<IReadOnlyList<AccountDetails>> GetAccountsDetails(CancellationToken cancellationToken = default)
    {
        ClientId clientId = _profileManager.GetCurrentUserId();

        if (clientId.Value == 0)
            throw new InvalidOperationException("ClientId is not available for the current user.");

        // ── V2 shared gateway path ─────────────────────────────────────────────────
        try
        {
            // The same fallback rules as GetAccessibleAccountsAsync apply. Only
            // ConnectionException or 404-like messages reach the V1 route.
            IReadOnlyList<AccountDetailsDto> detailsDtos = await GetAccountsDetailsV2Async(clientId, cancellationToken);
            List<AccountDetails> mapped = detailsDtos.Select(dto => MapAccountDetailsDtoToModel(dto)).ToList();
            _logger.Info($"V2 GetAccountsDetails returned {mapped.Count} entries.");
            return mapped;
        }
        catch (Exception ex) when (IsV2EndpointMissingForAccounts(ex))
        {
            _logger.Warning($"V2 account-details endpoint not available, falling back to V1. {ex.Message}");
        }

        // ── V1 legacy fallback ────────────────────────────────────────────────────
        List<AccountDetails>? response = await _apiClient.PostAsync<object, List<AccountDetails>>(
            "/api/Accounts/AccountDetails",
            new { ClientId = clientId },
            cancellationToken);

        if (response is null)
        {
            _logger.Warning("Failed to load accounts for current user.");
            return Array.Empty<AccountDetails>();
        }

        return response;
    }

    private static AccountDetails MapAccountDetailsDtoToModel(AccountDetailsDto dto) => new()
    {
        ClientId = dto.ClientId,
        FullName = dto.FullName,
        AccountId = dto.AccountId,
        TradingType = dto.TradingType,
        Balance = dto.Balance,
        FloatingProfitLoss = dto.FloatingProfitLoss,
        Equity = dto.Equity,
        UsedMargin = dto.UsedMargin,
        FreeMargin = dto.FreeMargin,
        MarginLevel = dto.MarginLevel,
        Credit = dto.Credit,
    };


    /// <summary>
    /// Retrieves the details of the currently active account from the Web API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// An <see cref="AccountDetails"/> object containing the latest balance, equity, margin and floating result values
    /// for the currently active account, or <see langword="null"/> if no active account exists.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the client identifier has not been resolved through
    /// <see cref="ProfileManager"/> before attempting the API request.
    /// </exception>
    /// <remarks>
    /// The method first queries all accounts associated with the authenticated client and then
    /// filters them locally using the cached current <see cref="AccountId"/>. This avoids requiring
    /// a dedicated single-account details navigation command on the Web API.
    /// </remarks>
    public async Task<AccountDetails?> GetActiveAccountDetails(CancellationToken cancellationToken = default)
    {
        // Reuse GetAccountsDetails, which returns all account detail entries.
        // From those we select the one matching the active account id.

        IReadOnlyList<AccountDetails> activeAccountsDetails = await GetAccountsDetails(cancellationToken);

        if (activeAccountsDetails is null || activeAccountsDetails.Count == 0)
            return null;

        // The current account id is read after the network call, so an account switched meanwhile
        // is the one matched.
        AccountId? activeAccountId = _profileManager.GetCurrentAccountId();

        if (!activeAccountId.HasValue)
            return null;

        // FirstOrDefault picks the first match; duplicates of the same account id past the first
        // are ignored.
        AccountDetails? response = (from AccountDetails ad in activeAccountsDetails
                                    where ad.AccountId.Equals(activeAccountId.Value)
                                    select ad).FirstOrDefault();

        if (response is null)
        {
            return null;
        }

        return response;
    }

    
    /// <summary>
    /// Retrieves the balance summary information for the currently active account from the Web API.
    /// </summary>
    /// <param name="accountId">Account identifier for the requested account.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// An <see cref="AccountSummary"/> object containing the account balance,
    /// equity and other related balance metrics, or <see langword="null"/> if no summary data is available.
    /// </returns>
    /// <remarks>
    /// The method performs a POST request to:
    /// <list type="number">
    /// <item><description><c>/api/Accounts/Summary</c></description></item>
    /// </list>
    /// The request body contains the <see cref="AccountId"/> that identifies the active account.
    /// The response is deserialized into <see cref="AccountSummary"/>.
    /// </remarks>
    public async Task<AccountSummary?> GetAccountSummaryAsync(AccountId accountId, CancellationToken cancellationToken = default)
    {
        // ── V2 shared gateway path ─────────────────────────────────────────────────
        try
        {
            // Null from V2 (404 or empty payload) is returned directly, with no V1 retry.
            AccountSummaryDto? summaryDto = await GetAccountSummaryV2Async(accountId, cancellationToken);
            if (summaryDto is null) return null;

            // Missing V2 metrics become 0. For example, a null MarginLevel reads as 0, which
            // cannot be told apart from a real zero level. Balance is copied without a default.
            return new AccountSummary
            {
                Balance                 = summaryDto.Balance,
                FloatingProfitLoss      = summaryDto.FloatingProfitLoss ?? 0,
                Equity                  = summaryDto.Equity ?? 0,
                UsedMargin              = summaryDto.UsedMargin ?? 0,
                FreeMargin              = summaryDto.FreeMargin ?? 0,
                MarginLevel             = summaryDto.MarginLevel ?? 0,
                Credit                  = summaryDto.Credit ?? 0,
            };
        }
        catch (Exception ex) when (IsV2EndpointMissingForAccounts(ex))
        {
            _logger.Warning($"V2 account-summary endpoint not available, falling back to V1. {ex.Message}");
        }

        // ── V1 legacy fallback ────────────────────────────────────────────────────
        GetAccountSummaryRequest requestBody = new() { Id = accountId };
        AccountSummary? response = await _apiClient.PostAsync<GetAccountSummaryRequest, AccountSummary>(
            "/api/Accounts/Summary",
            requestBody,
            cancellationToken);

        if (response is null)
        {
            _logger.Warning("Failed to load account summary.");
            return null;
        }

        return response;
    }

    /// <summary>
    /// Sets the current account identifier in the profile manager.
    /// </summary>
    /// <param name="accountId">The account identifier to set as current.</param>
    public void SetCurrentAccountId(AccountId accountId)
    {
        _profileManager.SetCurrentAccountId(accountId);
    }


    /// <summary>
    /// Gets the current account identifier from the profile manager.
    /// </summary>
    /// <returns>The current account identifier, or <see langword="null"/> if not set.</returns>
    public AccountId? GetCurrentAccountId()
    {
        return _profileManager.GetCurrentAccountId();
    }

    /// <summary>
    /// Gets all accessible accounts for a specific client using V2 shared API.
    /// </summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountDto"/> items.</returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountsByClient">Source documentation</see>
    public async Task<IReadOnlyList<AccountDto>> GetAccessibleAccountsV2Async(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        ValidateClientId(clientId);

        // Twelve hex characters from a GUID tag every log line of one call so its start, result
        // and error can be correlated.
        string operationId = CreateOperationId();
        // The id is formatted with the invariant culture so the path holds plain digits whatever
        // the thread culture is.
        string endpoint = "/api/v2/shared/Accounts/clients/{clientId}"
            .Replace("{clientId}", clientId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 accounts-by-client request started. ClientId={clientId.Value}, Endpoint={endpoint}");

        ApiHttpResult<List<AccountDto>> result = await _apiClient.GetWithStatusAsync<List<AccountDto>>(endpoint, cancellationToken, null);
        // 204 is checked before IsSuccessStatusCode because it is itself a 2xx code and carries no
        // body to deserialize.
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 accounts-by-client returned 204 NoContent. ClientId={clientId.Value}");
            return Array.Empty<AccountDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            // A 2xx with a null or unreadable body yields an empty list rather than null.
            List<AccountDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 accounts-by-client succeeded. ClientId={clientId.Value}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve accounts by client in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }


    /// <summary>
    /// Gets all accessible accounts for the currently authenticated client using V2 shared API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountDto"/> items.</returns>
    /// <exception cref="ValidationException">If session or component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountsByClient">Source documentation</see>
    public Task<IReadOnlyList<AccountDto>> GetAccessibleAccountsV2Async(
        CancellationToken cancellationToken = default)
    {
        // No zero check happens here; ValidateClientId in the overload throws ValidationException
        // for an invalid id instead.
        ClientId clientId = _profileManager.GetCurrentUserId();
        return GetAccessibleAccountsV2Async(clientId, cancellationToken);
    }

    /// <summary>
    /// Gets a <see cref="AccountDto"/> by its unique id using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// The <see cref="AccountDto"/> model when the account exists,
    /// or <see langword="null"/> if NotFound (HTTP 404).
    /// </returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountById">Source documentation</see>
    public async Task<AccountDto?> GetAccountV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Accounts/{accountId}"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 account-by-id request started. AccountId={accountId.Value}, Endpoint={endpoint}");

        ApiHttpResult<AccountDto> result = await _apiClient.GetWithStatusAsync<AccountDto>(endpoint, cancellationToken, null);
        // 404 is checked before the success branch and mapped to null, so it never reaches
        // BuildHttpException for this call.
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 account-by-id returned 404 NotFound. AccountId={accountId.Value}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 account-by-id returned successful status but empty payload. AccountId={accountId.Value}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 account-by-id succeeded. AccountId={accountId.Value}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve account by id in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Gets account history records for a specific account using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="from">The optional start date/time (inclusive).</param>
    /// <param name="to">The optional end date/time (inclusive).</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountHistoryDto"/> items.</returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountHistory">Source documentation</see>
    public async Task<IReadOnlyList<AccountHistoryDto>> GetAccountHistoryV2Async(
        AccountId accountId,
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);
        ValidateDateRange(from, to);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Accounts/{accountId}/history"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // Optional dates are appended as a query string only when at least one is set.
        endpoint = AppendDateRangeQuery(endpoint, from, to);

        _logger.Info($"[{operationId}] V2 account-history request started. AccountId={accountId.Value}, From={from:O}, To={to:O}, Endpoint={endpoint}");

        ApiHttpResult<List<AccountHistoryDto>> result = await _apiClient.GetWithStatusAsync<List<AccountHistoryDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 account-history returned 204 NoContent. AccountId={accountId.Value}");
            return Array.Empty<AccountHistoryDto>();
        }

        // Unlike the list calls, history also treats 404 as an empty result instead of an error.
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 account-history returned 404 NotFound. AccountId={accountId.Value}");
            return Array.Empty<AccountHistoryDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<AccountHistoryDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 account-history succeeded. AccountId={accountId.Value}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve account history in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Gets account history records for the currently active account using V2 shared API.
    /// </summary>
    /// <param name="from">The optional start date/time (inclusive).</param>
    /// <param name="to">The optional end date/time (inclusive).</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountHistoryDto"/> items.</returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountHistory">Source documentation</see>
    public Task<IReadOnlyList<AccountHistoryDto>> GetAccountHistoryV2Async(
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        AccountId? activeAccountId = _profileManager.GetCurrentAccountId();
        // The id is checked for presence and validity before delegating, giving a clearer message
        // than the overload's ValidateAccountId.
        if (!activeAccountId.HasValue || !activeAccountId.Value.IsValid)
            throw new ValidationException("Current account id is not available. Login and select a valid account before calling history endpoint.", "accountId");

        return GetAccountHistoryV2Async(activeAccountId.Value, from, to, cancellationToken);
    }

    /// <summary>
    /// Gets a <see cref="AccountSummaryDto"/> by account identifier using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A <see cref="AccountSummaryDto"/> object containing balance, equity, margin, and
    /// floating P/L metrics, or <see langword="null"/> if not found (HTTP 404).
    /// </returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountSummary">Source documentation</see>
    public async Task<AccountSummaryDto?> GetAccountSummaryV2Async(
        AccountId accountId,
        CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Accounts/{accountId}/summary"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 account-summary request started. AccountId={accountId.Value}, Endpoint={endpoint}");

        ApiHttpResult<AccountSummaryDto> result = await _apiClient.GetWithStatusAsync<AccountSummaryDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 account-summary returned 404 NotFound. AccountId={accountId.Value}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 account-summary returned successful status but empty payload. AccountId={accountId.Value}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 account-summary succeeded. AccountId={accountId.Value}, Balance={result.Data.Balance}, Equity={result.Data.Equity}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve account summary in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Gets detailed account snapshots for a specific client using V2 shared API.
    /// </summary>
    /// <param name="clientId">The client identifier that owns the accounts.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountDetailsDto"/> items.</returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountDetails">Source documentation</see>
    public async Task<IReadOnlyList<AccountDetailsDto>> GetAccountsDetailsV2Async(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        ValidateClientId(clientId);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Accounts/clients/{clientId}/details"
            .Replace("{clientId}", clientId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 accounts-details request started. ClientId={clientId.Value}, Endpoint={endpoint}");

        ApiHttpResult<List<AccountDetailsDto>> result = await _apiClient.GetWithStatusAsync<List<AccountDetailsDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 accounts-details returned 204 NoContent. ClientId={clientId.Value}");
            return Array.Empty<AccountDetailsDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<AccountDetailsDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 accounts-details succeeded. ClientId={clientId.Value}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve account details in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Gets detailed account snapshots using the current authenticated client id.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="AccountDetailsDto"/> items.</returns>
    /// <exception cref="ValidationException">If session or component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountDetails">Source documentation</see>
    public Task<IReadOnlyList<AccountDetailsDto>> GetAccountsDetailsV2Async(
        CancellationToken cancellationToken = default)
    {
        ClientId clientId = _profileManager.GetCurrentUserId();
        return GetAccountsDetailsV2Async(clientId, cancellationToken);
    }

    /// <summary>
    /// Generates account statement report content (HTML) using V2 shared API.
    /// </summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="request">The report generation request object.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>The generated HTML report string.</returns>
    /// <exception cref="ValidationException">If component validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <see href="/N/AccountAccountsGetAccountStatementReport">Source documentation</see>
    public async Task<string?> GenerateAccountStatementReportV2Async(
        ClientId clientId,
        AccountId accountId,
        GetAccountStatementReportRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateClientId(clientId);
        ValidateAccountId(accountId);
        ArgumentNullException.ThrowIfNull(request);
        // Date order is checked before the text fields, so a bad range is reported first.
        ValidateDateRange(request.From, request.To);
        ValidateStatementReportRequest(request);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Accounts/clients/{clientId}/{accountId}/statement-report"
            .Replace("{clientId}", clientId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 account-statement-report request started. ClientId={clientId.Value}, AccountId={accountId.Value}, From={request.From:O}, To={request.To:O}, Endpoint={endpoint}");

        // The raw-string variant is used because the report body is HTML text, not a JSON object.
        ApiHttpResult<string> result = await _apiClient.PostRawWithStatusAsync(endpoint, request, cancellationToken);
        if (result.IsSuccessStatusCode)
        {
            // Whitespace-only content counts as empty and yields null despite the 2xx status.
            if (string.IsNullOrWhiteSpace(result.Data))
            {
                _logger.Warning($"[{operationId}] V2 account-statement-report returned success but empty content. ClientId={clientId.Value}, AccountId={accountId.Value}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 account-statement-report succeeded. ClientId={clientId.Value}, AccountId={accountId.Value}, Length={result.Data.Length}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to generate account statement report in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }
    private static void ValidateClientId(ClientId clientId)
    {
        if (!clientId.IsValid)
            throw new ValidationException("ClientId must be a positive non-zero value.", nameof(clientId), clientId.Value);
    }

    private static void ValidateAccountId(AccountId accountId)
    {
        if (!accountId.IsValid)
            throw new ValidationException("AccountId must be a positive non-zero value.", nameof(accountId), accountId.Value);
    }

    private static void ValidateDateRange(DateTime? from, DateTime? to)
    {
        // Only an inverted pair is rejected. Equal values, or a single missing bound, pass.
        if (from.HasValue && to.HasValue && from.Value > to.Value)
            throw new ValidationException("The 'from' value cannot be greater than the 'to' value.", nameof(from));
    }

    /// <summary>
    /// Builds "?from=...&amp;to=..." with each bound converted to UTC and written in round-trip "O"
    /// format, then percent-escaped. The escaping matters because the "+" and ":" of an offset
    /// would otherwise be altered in the query. For example, from 2024-01-01T00:00:00Z becomes
    /// from=2024-01-01T00%3A00%3A00.0000000Z.
    /// </summary>
    private static string AppendDateRangeQuery(string endpoint, DateTime? from, DateTime? to)
    {
        if (!from.HasValue && !to.HasValue)
            return endpoint;

        List<string> queryItems = new(2);

        if (from.HasValue)
            queryItems.Add($"from={Uri.EscapeDataString(from.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))}");

        if (to.HasValue)
            queryItems.Add($"to={Uri.EscapeDataString(to.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))}");

        string query = string.Join("&", queryItems);
        return $"{endpoint}?{query}";
    }

    private static string CreateOperationId()
    {
        // "N" format is 32 hex digits without hyphens; the slice keeps the first 12.
        return Guid.NewGuid().ToString("N")[..12];
    }

    /// <summary>
    /// Retrieves client hierarchy tree using V2 shared API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>Client hierarchy tree response.</returns>
    /// <exception cref="ValidationException">If session validation fails (invalid session ID).</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401) or access is forbidden (HTTP 403).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    public async Task<ClientHierarchyTreeResponse?> GetClientHierarchyV2Async(CancellationToken cancellationToken = default)
    {
        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/ClientHierarchy";

        _logger.Info($"[{operationId}] V2 client-hierarchy request started. Endpoint={endpoint}");

        ApiHttpResult<ClientHierarchyTreeResponse> result = await _apiClient.GetWithStatusAsync<ClientHierarchyTreeResponse>(endpoint, cancellationToken, null);
        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 client-hierarchy returned success but empty payload.");
                return null;
            }

            _logger.Info($"[{operationId}] V2 client-hierarchy succeeded. RootExists={result.Data.Root is not null}, RootChildren={result.Data.Root?.Children?.Count ?? 0}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve client hierarchy in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Retrieves all clients using V2 shared API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="ClientDTO"/> items.</returns>
    /// <exception cref="ValidationException">If the request is rejected (HTTP 400) or not found (HTTP 404).</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401) or access is forbidden (HTTP 403).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    public async Task<IReadOnlyList<ClientDTO>> GetClientsV2Async(CancellationToken cancellationToken = default)
    {
        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Clients";

        _logger.Info($"[{operationId}] V2 clients-all request started. Endpoint={endpoint}");

        ApiHttpResult<List<ClientDTO>> result = await _apiClient.GetWithStatusAsync<List<ClientDTO>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 clients-all returned 204 NoContent.");
            return Array.Empty<ClientDTO>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<ClientDTO> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 clients-all succeeded. Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve clients in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Retrieves a client by id using V2 shared API.
    /// </summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A <see cref="ClientDTO"/> object or <see langword="null"/> when NotFound (HTTP 404).
    /// </returns>
    public async Task<ClientDTO?> GetClientV2Async(ClientId clientId, CancellationToken cancellationToken = default)
    {
        // Repeats ValidateClientId inline; the same rule applies: the value must be valid per
        // ClientId.IsValid.
        if (!clientId.IsValid)
            throw new ValidationException("ClientId must be a positive non-zero value.", nameof(clientId), clientId.Value);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Clients/{clientId}"
            .Replace("{clientId}", clientId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 client-by-id request started. ClientId={clientId.Value}, Endpoint={endpoint}");

        ApiHttpResult<ClientDTO> result = await _apiClient.GetWithStatusAsync<ClientDTO>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 client-by-id returned 404 NotFound. ClientId={clientId.Value}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 client-by-id returned success but empty payload. ClientId={clientId.Value}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 client-by-id succeeded. ClientId={result.Data.Id.Value}, UserName={result.Data.UserName}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve client by id in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Retrieves deals by ticket id using V2 shared API.
    /// </summary>
    /// <param name="ticketId">The ticket identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="DealDto"/> items.</returns>
    public async Task<IReadOnlyList<DealDto>> GetDealsByTicketV2Async(ulong ticketId, CancellationToken cancellationToken = default)
    {
        ValidateUlongId(ticketId, nameof(ticketId), "ticketId must be greater than zero.");

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Deals/ticket/{ticketId}"
            .Replace("{ticketId}", ticketId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 deals-by-ticket request started. TicketId={ticketId}, Endpoint={endpoint}");

        ApiHttpResult<List<DealDto>> result = await _apiClient.GetWithStatusAsync<List<DealDto>>(endpoint, cancellationToken, null);
        // 204 returns an empty list before the generic success check.
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 deals-by-ticket returned 204 NoContent. TicketId={ticketId}");
            return Array.Empty<DealDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<DealDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 deals-by-ticket succeeded. TicketId={ticketId}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve deals by ticket in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves deals by account id using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="DealDto"/> items.</returns>
    public async Task<IReadOnlyList<DealDto>> GetDealsByAccountV2Async(AccountId accountId, CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Deals/account/{accountId}"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 deals-by-account request started. AccountId={accountId.Value}, Endpoint={endpoint}");

        ApiHttpResult<List<DealDto>> result = await _apiClient.GetWithStatusAsync<List<DealDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 deals-by-account returned 204 NoContent. AccountId={accountId.Value}");
            return Array.Empty<DealDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<DealDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 deals-by-account succeeded. AccountId={accountId.Value}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve deals by account in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves a group by id using V2 shared API.
    /// </summary>
    /// <param name="groupId">The group identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="GroupDto"/> object or <see langword="null"/> when NotFound (HTTP 404).</returns>
    public async Task<GroupDto?> GetGroupV2Async(ulong groupId, CancellationToken cancellationToken = default)
    {
        ValidateUlongId(groupId, nameof(groupId), "groupId must be greater than zero.");

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Groups/{groupId}"
            .Replace("{groupId}", groupId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 group-by-id request started. GroupId={groupId}, Endpoint={endpoint}");

        ApiHttpResult<GroupDto> result = await _apiClient.GetWithStatusAsync<GroupDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 group-by-id returned 404 NotFound. GroupId={groupId}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 group-by-id returned success but empty payload. GroupId={groupId}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 group-by-id succeeded. GroupId={groupId}, UserName={result.Data.UserName}");
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve group by id in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves a money transaction by ticket id using V2 shared API.
    /// </summary>
    /// <param name="ticketId">The ticket identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="MoneyTransactionDto"/> object or <see langword="null"/> when NotFound (HTTP 404).</returns>
    public async Task<MoneyTransactionDto?> GetMoneyTransactionByTicketV2Async(ulong ticketId, CancellationToken cancellationToken = default)
    {
        ValidateUlongId(ticketId, nameof(ticketId), "ticketId must be greater than zero.");

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/MoneyTransactions/ticket/{ticketId}"
            .Replace("{ticketId}", ticketId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 money-transaction-by-ticket request started. TicketId={ticketId}, Endpoint={endpoint}");

        ApiHttpResult<MoneyTransactionDto> result = await _apiClient.GetWithStatusAsync<MoneyTransactionDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 money-transaction-by-ticket returned 404 NotFound. TicketId={ticketId}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 money-transaction-by-ticket returned success but empty payload. TicketId={ticketId}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 money-transaction-by-ticket succeeded. TicketId={ticketId}, Amount={result.Data.Amount}, Type={result.Data.Type}");
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve money transaction by ticket in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves money transactions by account id using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="MoneyTransactionDto"/> items.</returns>
    public async Task<IReadOnlyList<MoneyTransactionDto>> GetMoneyTransactionsByAccountV2Async(AccountId accountId, CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/MoneyTransactions/account/{accountId}"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 money-transactions-by-account request started. AccountId={accountId.Value}, Endpoint={endpoint}");

        ApiHttpResult<List<MoneyTransactionDto>> result = await _apiClient.GetWithStatusAsync<List<MoneyTransactionDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 money-transactions-by-account returned 204 NoContent. AccountId={accountId.Value}");
            return Array.Empty<MoneyTransactionDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<MoneyTransactionDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 money-transactions-by-account succeeded. AccountId={accountId.Value}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve money transactions by account in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves an office by id using V2 shared API.
    /// </summary>
    /// <param name="officeId">The office identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>An <see cref="OfficeDto"/> object or <see langword="null"/> when NotFound (HTTP 404).</returns>
    public async Task<OfficeDto?> GetOfficeV2Async(ulong officeId, CancellationToken cancellationToken = default)
    {
        ValidateUlongId(officeId, nameof(officeId), "officeId must be greater than zero.");

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Offices/{officeId}"
            .Replace("{officeId}", officeId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 office-by-id request started. OfficeId={officeId}, Endpoint={endpoint}");

        ApiHttpResult<OfficeDto> result = await _apiClient.GetWithStatusAsync<OfficeDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 office-by-id returned 404 NotFound. OfficeId={officeId}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 office-by-id returned success but empty payload. OfficeId={officeId}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 office-by-id succeeded. OfficeId={officeId}, Name={result.Data.Name}");
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve office by id in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves offices by one or multiple parent ids using V2 shared API.
    /// </summary>
    /// <param name="parentIds">One or multiple parent identifiers.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="OfficeDto"/> items.</returns>
    public async Task<IReadOnlyList<OfficeDto>> GetOfficesByParentV2Async(IEnumerable<ulong> parentIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parentIds);

        // Zeros are dropped and duplicates removed before building the query. For example, [0, 5,
        // 5, 7] becomes "id=5&id=7".
        ulong[] ids = parentIds.Where(x => x > 0).Distinct().ToArray();
        // After filtering, an empty set is rejected instead of sending an unfiltered request.
        if (ids.Length == 0)
            throw new ValidationException("At least one positive parent id is required.", nameof(parentIds));

        string operationId = CreateOperationId();
        // Each parent id is sent as a repeated "id" parameter.
        string endpoint = "/api/v2/shared/Offices/ByParent?" + string.Join("&", ids.Select(id => "id=" + id.ToString(CultureInfo.InvariantCulture)));

        _logger.Info($"[{operationId}] V2 offices-by-parent request started. ParentIds={string.Join(",", ids)}, Endpoint={endpoint}");

        ApiHttpResult<List<OfficeDto>> result = await _apiClient.GetWithStatusAsync<List<OfficeDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 offices-by-parent returned 204 NoContent. ParentIds={string.Join(",", ids)}");
            return Array.Empty<OfficeDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<OfficeDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 offices-by-parent succeeded. ParentIds={string.Join(",", ids)}, Count={data.Count}");
            return data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve offices by parent in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves all symbol groups using V2 shared API.
    /// </summary>
    /// <remarks>
    /// Uses <c>/api/v2/shared/SymbolsGroup/All</c>.
    /// </remarks>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of symbols group DTO items.</returns>
    public async Task<IReadOnlyList<SymbolsGroupDto>> GetAllSymbolsGroupsV2Async(CancellationToken cancellationToken = default)
    {
        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/SymbolsGroup/All";

        _logger.Info($"[{operationId}] V2 symbols-group-all request started. Endpoint={endpoint}");

        ApiHttpResult<List<SymbolsGroupDto>> result = await _apiClient.GetWithStatusAsync<List<SymbolsGroupDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 symbols-group-all returned 204 NoContent.");
            return Array.Empty<SymbolsGroupDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<SymbolsGroupDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 symbols-group-all succeeded. Count={data.Count}");
            return data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve symbols groups in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Each field is checked only for presence; the content and format of GmtOffset are not checked
    /// here.
    /// </summary>
    private static void ValidateStatementReportRequest(GetAccountStatementReportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.GmtOffset))
            throw new ValidationException("gmtOffset is required.", nameof(request.GmtOffset));

        if (string.IsNullOrWhiteSpace(request.CompanyName))
            throw new ValidationException("companyName is required.", nameof(request.CompanyName));

        if (string.IsNullOrWhiteSpace(request.FirstName))
            throw new ValidationException("firstName is required.", nameof(request.FirstName));
    }


    /// <summary>
    /// Submits a withdrawal requisition for a specific account using V2 shared API.
    /// </summary>
    /// <param name="accountId">The account identifier where the withdrawal should be applied.</param>
    /// <param name="request">The withdrawal requisition request object.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// Raw response string returned by the API, or <see cref="string.Empty"/> when the
    /// successful response has no content. Non-2xx responses raise an exception.
    /// </returns>
    /// <exception cref="ValidationException">If account or request validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401 or HTTP 403).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <exception cref="BriveTraException">Any other unexpected HTTP status from the API.</exception>
    /// <see href="/N/AccountAccountsSubmitWithdrawalRequisition">Source documentation</see>
    public async Task<string> SubmitWithdrawalRequisitionV2Async(
        AccountId accountId,
        WithdrawalRequisitionRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateAccountId(accountId);
        ArgumentNullException.ThrowIfNull(request);
        ValidateWithdrawalRequisitionRequest(request);

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/client/Accounts/{accountId}/withdrawal-requisition"
            .Replace("{accountId}", accountId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 withdrawal-requisition request started. " +
                     $"AccountId={accountId.Value}, Amount={request.Amount}, " +
                     $"CompanyName={request.CompanyName}, Endpoint={endpoint}");

        // The endpoint returns a raw plain-text string, not a JSON-wrapped object.
        // Use PostRawWithStatusAsync so the body is deserialized as a plain string
        // instead of looking for a "Data" field in a JSON envelope.
        ApiHttpResult<string> result = await _apiClient.PostRawWithStatusAsync(
            endpoint, request, cancellationToken);

        // Any 2xx counts as success, including 204.
        if (result.IsSuccessStatusCode)
        {
            if (string.IsNullOrWhiteSpace(result.Data))
            {
                _logger.Warning($"[{operationId}] V2 withdrawal-requisition returned success but empty content. " +
                                $"AccountId={accountId.Value}");
                // Empty content returns an empty string, not null, matching the non-nullable
                // return type.
                return string.Empty;
            }

            _logger.Info($"[{operationId}] V2 withdrawal-requisition succeeded. " +
                         $"AccountId={accountId.Value}, ConfirmationMessageLength={result.Data.Length}");
            return result.Data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to submit withdrawal requisition in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    private static void ValidateWithdrawalRequisitionRequest(WithdrawalRequisitionRequest request)
    {
        // Zero and negative amounts are rejected before any request is made.
        if (request.Amount <= 0)
            throw new ValidationException("Amount must be greater than 0.", nameof(request.Amount), request.Amount);

        if (string.IsNullOrWhiteSpace(request.BankDetailsWalletAddress))
            throw new ValidationException("BankDetailsWalletAddress is required and cannot be empty.", nameof(request.BankDetailsWalletAddress));

        if (string.IsNullOrWhiteSpace(request.CompanyName))
            throw new ValidationException("CompanyName is required and cannot be empty.", nameof(request.CompanyName));

        if (string.IsNullOrWhiteSpace(request.CompanyEmail))
            throw new ValidationException("CompanyEmail is required and cannot be empty.", nameof(request.CompanyEmail));
    }

    /// <summary>
    /// Zero is the only value rejected, since ulong cannot be negative.
    /// </summary>
    private static void ValidateUlongId(ulong value, string fieldName, string message)
    {
        if (value == 0)
            throw new ValidationException(message, fieldName, value);
    }

    /// <summary>
    /// Maps a non-success status to the exception type that callers and the fallback filter rely
    /// on. 400 and 404 become ValidationException, and 401 and 403 become AuthenticationException.
    /// 500 becomes ConnectionException, which IsV2EndpointMissingForAccounts treats as a fallback
    /// trigger. Any other status becomes BriveTraException, whose message contains "Unexpected HTTP
    /// status N", so a 404-like text in it also triggers fallback. Changing a mapping here changes
    /// which V2 failures drop to the V1 routes.
    /// </summary>
    private Exception BuildHttpException(
        HttpStatusCode statusCode,
        string operationMessage,
        string endpoint,
        string operationId,
        string? rawContent)
    {
        string logPrefix = $"[{operationId}] {operationMessage} Endpoint={endpoint}, Status={(int)statusCode}({statusCode})";

        switch (statusCode)
        {
            case HttpStatusCode.BadRequest:
                _logger.Warning($"{logPrefix}, Type=BadRequest, Body={TrimRaw(rawContent)}");
                return new ValidationException($"{operationMessage} Validation/business rule failure (HTTP 400).");
            case HttpStatusCode.Unauthorized:
                _logger.Warning($"{logPrefix}, Type=Unauthorized");
                return new AuthenticationException($"{operationMessage} Authentication required or expired session (HTTP 401).");
            case HttpStatusCode.Forbidden:
                _logger.Warning($"{logPrefix}, Type=Forbidden");
                return new AuthenticationException($"{operationMessage} Access denied (HTTP 403).");
            case HttpStatusCode.NotFound:
                _logger.Warning($"{logPrefix}, Type=NotFound");
                return new ValidationException($"{operationMessage} Resource not found (HTTP 404).");
            case HttpStatusCode.InternalServerError:
                _logger.Error($"{logPrefix}, Type=ServerError, Body={TrimRaw(rawContent)}");
                return new ConnectionException($"{operationMessage} Internal server error (HTTP 500).");
            default:
                _logger.Error($"{logPrefix}, Type=UnexpectedStatus, Body={TrimRaw(rawContent)}");
                return new BriveTraException($"{operationMessage} Unexpected HTTP status {(int)statusCode}.", "BRIVETRA_ERROR");
        }
    }

    /// <summary>
    /// Response bodies in logs are capped at 1024 characters plus "..." to bound log size; null or
    /// blank bodies log as "&lt;empty&gt;".
    /// </summary>
    private static string TrimRaw(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
            return "<empty>";

        return rawContent.Length <= 1024 ? rawContent : rawContent[..1024] + "...";
    }

    /// <summary>
    /// Retrieves accessible groups using V2 shared API.
    /// </summary>
    /// <param name="parentIds">Optional one or multiple direct parent group identifiers.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of <see cref="GroupDto"/> items.</returns>
    public async Task<IReadOnlyList<GroupDto>> GetGroupsByParentV2Async(IEnumerable<ulong>? parentIds = null, CancellationToken cancellationToken = default)
    {
        // A null or all-zero input yields an empty array, which selects the unfiltered default
        // endpoint instead of throwing as GetOfficesByParentV2Async does.
        ulong[] ids = parentIds?
            .Where(x => x > 0)
            .Distinct()
            .ToArray() ?? [];

        string operationId = CreateOperationId();
        string endpoint = BuildGroupsByParentEndpoint(ids);

        _logger.Info($"[{operationId}] V2 groups-by-parent request started. ParentIds={(ids.Length == 0 ? "<default>" : string.Join(",", ids))}, Endpoint={endpoint}");

        ApiHttpResult<List<GroupDto>> result = await _apiClient.GetWithStatusAsync<List<GroupDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 groups-by-parent returned 204 NoContent.");
            return Array.Empty<GroupDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<GroupDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 groups-by-parent succeeded. Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve groups by parent in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// With no ids, the bare path is returned with no "?". Otherwise the ids are joined as
    /// "id=a&amp;id=b" in the given order.
    /// </summary>
    private static string BuildGroupsByParentEndpoint(IReadOnlyList<ulong> ids)
    {
        if (ids.Count == 0)
            return "/api/v2/shared/Groups/ByParent";

        StringBuilder builder = new StringBuilder("/api/v2/shared/Groups/ByParent").Append('?');

        for (int i = 0; i < ids.Count; i++)
        {
            if (i > 0)
                builder.Append('&');

            builder.Append("id=").Append(ids[i].ToString(CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Retrieves all symbol units using V2 shared API.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A read-only list of unit DTO items.</returns>
    public async Task<IReadOnlyList<UnitDto>> GetAllUnitsV2Async(CancellationToken cancellationToken = default)
    {
        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Units";

        _logger.Info($"[{operationId}] V2 units-all request started. Endpoint={endpoint}");

        ApiHttpResult<List<UnitDto>> result = await _apiClient.GetWithStatusAsync<List<UnitDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 units-all returned 204 NoContent.");
            return Array.Empty<UnitDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<UnitDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 units-all succeeded. Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve units in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Retrieves a symbol unit by unit id using V2 shared API.
    /// </summary>
    /// <param name="unitId">The unit identifier.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="UnitDto"/> object or <see langword="null"/> when NotFound (HTTP 404).</returns>
    public async Task<UnitDto?> GetUnitByIdV2Async(ulong unitId, CancellationToken cancellationToken = default)
    {
        ValidateUlongId(unitId, nameof(unitId), "unitId must be greater than zero.");

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Units/{unitId}"
            .Replace("{unitId}", unitId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 unit-by-id request started. UnitId={unitId}, Endpoint={endpoint}");

        ApiHttpResult<UnitDto> result = await _apiClient.GetWithStatusAsync<UnitDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 unit-by-id returned 404 NotFound. UnitId={unitId}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 unit-by-id success but empty payload. UnitId={unitId}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 unit-by-id succeeded. UnitId={unitId}, Description={result.Data.Description}");
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve unit by id in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Retrieves a symbol unit by unit name using V2 shared API.
    /// </summary>
    /// <param name="name">The unit name.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="UnitDto"/> object or <see langword="null"/> when NotFound (HTTP 404).</returns>
    public async Task<UnitDto?> GetUnitByNameV2Async(string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ValidationException("Unit name cannot be empty or whitespace.", nameof(name));

        string operationId = CreateOperationId();
        string endpoint = "/api/v2/shared/Units/by-name/{name}"
            .Replace("{name}", Uri.EscapeDataString(name.Trim()), StringComparison.Ordinal);

        _logger.Info($"[{operationId}] V2 unit-by-name request started. Name={name}, Endpoint={endpoint}");

        ApiHttpResult<UnitDto> result = await _apiClient.GetWithStatusAsync<UnitDto>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Warning($"[{operationId}] V2 unit-by-name returned 404 NotFound. Name={name}");
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            if (result.Data is null)
            {
                _logger.Warning($"[{operationId}] V2 unit-by-name success but empty payload. Name={name}");
                return null;
            }

            _logger.Info($"[{operationId}] V2 unit-by-name succeeded. Name={name}, Id={result.Data.Id}");
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve unit by name in V2 API.", endpoint, operationId, result.RawContent);
    }

    /// <summary>
    /// Searches custom-period market-data bars using V2 shared API.
    /// </summary>
    /// <param name="symbolId">Symbol identifier.</param>
    /// <param name="timeframe">Timeframe enum value.</param>
    /// <param name="from">Start datetime for period.</param>
    /// <param name="to">End datetime for period.</param>
    /// <param name="enabledPagination">Optional pagination switch.</param>
    /// <param name="pageNumber">Optional page number.</param>
    /// <param name="pageSize">Optional page size.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>
    /// Paged payload containing <see cref="CustomPeriodBarsDto"/> expressions, total records count,
    /// or <see langword="null"/> when the API returns no content (HTTP 204).
    /// </returns>
    public async Task<CustomPeriodBarsDtoPagedResponse?> SearchCustomPeriodBarsV2Async(SymbolId symbolId,
        EnTimeframe timeframe,
        DateTime from,
        DateTime to,
        bool? enabledPagination = null,
        int? pageNumber = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        if (!symbolId.IsValid)
            throw new ValidationException("SymbolId must be a positive non-zero value.", nameof(symbolId), symbolId.Value);

        // Values cast into the enum that are not declared members are rejected before the request
        // is built.
        if (!Enum.IsDefined(typeof(EnTimeframe), timeframe))
            throw new ValidationException("Timeframe must be a valid EnTimeframe value.", nameof(timeframe), (int)timeframe);

        if (from > to)
            throw new ValidationException("'from' must be less than or equal to 'to'.", nameof(from));

        string operationId = CreateOperationId();
        string endpoint = BuildCustomPeriodBarsEndpoint(symbolId, timeframe, from, to, enabledPagination, pageNumber, pageSize);

        _logger.Info($"[{operationId}] V2 bars-custom-period request started. SymbolId={symbolId.Value}, Timeframe={timeframe}, From={from:O}, To={to:O}, Endpoint={endpoint}");

        ApiHttpResult<CustomPeriodBarsDtoPagedResponse> result = await _apiClient.GetWithStatusAsync<CustomPeriodBarsDtoPagedResponse>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 bars-custom-period returned 204 NoContent.");
            // Here 204 is mapped to null rather than an empty page, so callers must handle null.
            return null;
        }

        if (result.IsSuccessStatusCode)
        {
            int returnedCount = result.Data?.Data?.Count ?? 0;
            _logger.Info($"[{operationId}] V2 bars-custom-period succeeded. TotalRecords={result.Data?.TotalRecords}, Count={returnedCount}");
            // A 2xx with no body also returns null; the logged Count is then 0.
            return result.Data;
        }

        throw BuildHttpException(result.StatusCode, "Failed to retrieve custom-period bars in V2 API.", endpoint, operationId, result.RawContent);
    }

    private static string BuildCustomPeriodBarsEndpoint(
        SymbolId symbolId,
        EnTimeframe timeframe,
        DateTime from,
        DateTime to,
        bool? enabledPagination,
        int? pageNumber,
        int? pageSize)
    {
        string routePath = "/api/v2/shared/market-data/Bars/search/custom-period/{symbolId}"
            .Replace("{symbolId}", symbolId.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // Timeframe is sent as its integer value. The bounds are converted to UTC in round-trip
        // format and escaped the same way as AppendDateRangeQuery.
        List<string> query =
        [
            $"Timeframe={(int)timeframe}",
            "From=" + Uri.EscapeDataString(from.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
            "To=" + Uri.EscapeDataString(to.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))
        ];

        if (enabledPagination.HasValue)
            query.Add("EnabledPagination=" + enabledPagination.Value.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
        if (pageNumber.HasValue)
            query.Add("PageNumber=" + pageNumber.Value.ToString(CultureInfo.InvariantCulture));
        if (pageSize.HasValue)
            query.Add("PageSize=" + pageSize.Value.ToString(CultureInfo.InvariantCulture));

        return $"{routePath}?{string.Join("&", query)}";
    }

    /// <summary>
    /// Gets client sessions using V2 shared API.
    /// </summary>
    /// <param name="page">Page number (must be greater than zero).</param>
    /// <param name="limit">Maximum number of items per page.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>Client session items.</returns>
    /// <exception cref="ValidationException">If session validation/pagination validation fails.</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP 401) or access is forbidden (HTTP 403).</exception>
    /// <exception cref="ConnectionException">If network/API communication fails (HTTP 500).</exception>
    /// <remarks>
    /// The method sends a GET request to:
    /// <c>/api/v2/client/Sessions?Page={page}&amp;Limit={limit}</c>
    /// </remarks>
    public async Task<IReadOnlyList<ClientSessionDto>> GetClientSessionsV2Async(int page = 1, int limit = 50, CancellationToken cancellationToken = default)
    {
        if (page <= 0)
            throw new ValidationException("Page must be greater than zero.", nameof(page), page);

        // Limit is confined to 1 through 1000, and page must be at least 1, before any request is
        // sent.
        if (limit <= 0 || limit > 1000)
            throw new ValidationException("Limit must be between 1 and 1000.", nameof(limit), limit);

        string operationId = CreateOperationId();
        string endpoint = $"/api/v2/client/Sessions?Page={page.ToString(CultureInfo.InvariantCulture)}&Limit={limit.ToString(CultureInfo.InvariantCulture)}";

        _logger.Info($"[{operationId}] V2 client-sessions request started. Page={page}, Limit={limit}, Endpoint={endpoint}");

        ApiHttpResult<List<ClientSessionDto>> result = await _apiClient.GetWithStatusAsync<List<ClientSessionDto>>(endpoint, cancellationToken, null);
        if (result.StatusCode == HttpStatusCode.NoContent)
        {
            _logger.Info($"[{operationId}] V2 client-sessions returned 204 NoContent.");
            return Array.Empty<ClientSessionDto>();
        }

        if (result.IsSuccessStatusCode)
        {
            List<ClientSessionDto> data = result.Data ?? [];
            _logger.Info($"[{operationId}] V2 client-sessions succeeded. Count={data.Count}");
            return data;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to retrieve client sessions in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }

    /// <summary>
    /// Disconnects a client session using V2 shared API.
    /// </summary>
    /// <param name="sessionId">Session identifier to disconnect.</param>
    /// <param name="cancellationToken">Token used to cancel the asynchronous operation.</param>
    /// <returns>Disconnect response model.</returns>
    /// <exception cref="ValidationException">If session validation fails (HTTP =400).</exception>
    /// <exception cref="AuthenticationException">If the session is invalid (HTTP =401) or access is forbidden (HTTP =403).</exception>
    /// <exception cref="ConnectionException">Internal server error (HTTP =500).</exception>
    /// <remarks>
    /// The method sends a POST request to:
    /// <c>/api/v2/client/Sessions/Disconnect</c>
    /// </remarks>
    public async Task<DisconnectSessionResponseV2> DisconnectClientSessionV2Async(string sessionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ValidationException("Session id cannot be empty.", nameof(sessionId));

        string operationId = CreateOperationId();

        string endpoint = "/api/v2/client/Sessions/Disconnect";
        DisconnectSessionRequestV2 requestBody = new()
        {
            SessionId = sessionId
        };

        _logger.Info($"[{operationId}] V2 client-sessions-disconnect request started. SessionId={sessionId}, Endpoint={endpoint}");

        ApiHttpResult<DisconnectSessionResponseV2> result = await _apiClient.PostWithStatusAsync<DisconnectSessionRequestV2, DisconnectSessionResponseV2>(endpoint, requestBody, cancellationToken);
        if (result.IsSuccessStatusCode)
        {
            _logger.Info($"[{operationId}] V2 client-sessions-disconnect succeeded. SessionId={sessionId}, Message={result.Data?.Message}");
            // A 2xx with a null or empty body returns null despite the non-nullable return type;
            // the null-forgiving operator only silences the compiler.
            return result.Data!;
        }

        throw BuildHttpException(
            result.StatusCode,
            "Failed to disconnect client session in V2 API.",
            endpoint,
            operationId,
            result.RawContent);
    }
}
