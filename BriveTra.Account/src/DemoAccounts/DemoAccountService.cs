/*
 * Creates demo accounts by checking a DemoAccountRequest locally and then posting it through the
 * injected REST client, which returns a DemoAccountResponse. Validation runs before any network
 * call, so bad input fails with ArgumentException. Errors from the call are logged and rethrown,
 * while an empty reply is returned as null.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.DemoAccounts;

/// <summary>
/// Service for demo account operations
/// THREAD SAFETY: Fully async - no blocking operations
/// HEDGING COMPLIANT: No global state
/// </summary>
public sealed class DemoAccountService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;

    public DemoAccountService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LogManager.Instance.GetLogger("DemoAccountService");
    }

    /// <summary>
    /// Create a demo account
    /// POST: /api/DemoAccounts/CreateWithoutUsername
    /// THREAD SAFETY: Fully async - suitable for UI button handlers
    /// HEDGING: No shared state exposure - the created account is returned only
    /// </summary>
    public async Task<DemoAccountResponse?> CreateDemoAccountAsync(
        DemoAccountRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Throws before logging or calling the API, so a rejected request never reaches the
        // server.
        ValidateRequest(request);

        _logger.Info($"Creating demo account for: {request.Name} {request.Email}");

        try
        {
            // Call API
            var response = await _apiClient.PostAsync<DemoAccountRequest, DemoAccountResponse>(
                "/api/DemoAccounts/CreateWithoutUsername",
                request,
                cancellationToken);

            // A null result is logged as a warning and returned as null, so callers must handle
            // null separately from a thrown exception.
            if (response != null)
            {
                _logger.Info($"Demo account created successfully. AccountId: {response.AccountID}, Username: {response.UserName}");
                return response;
            }

            _logger.Warning("Demo account creation returned no response");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to create demo account for: {request.Email}", ex);
            // A bare throw keeps the original stack trace after the error has been logged.
            throw;
        }
    }

    private void ValidateRequest(DemoAccountRequest request)
    {
        // Of the six Required fields, only Name, Email and Deposit are checked in this method.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("First name is required", nameof(request.Name));
        }

        if (string.IsNullOrWhiteSpace(request.Email))
        {
            throw new ArgumentException("Email is required", nameof(request.Email));
        }

        if (!IsValidEmail(request.Email))
        {
            throw new ArgumentException("Invalid email format", nameof(request.Email));
        }

        // Deposit is a ulong, so this comparison only rejects zero.
        if (request.Deposit <= 0)
        {
            throw new ArgumentException("Initial balance must be greater than zero", nameof(request.Deposit));
        }
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            // MailAddress throws FormatException for text it cannot parse, and the catch below
            // turns that into false.
            var addr = new MailAddress(email);
            return addr.Address == email;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to validate email address: {email}", ex);
            return false;
        }
    }
}
