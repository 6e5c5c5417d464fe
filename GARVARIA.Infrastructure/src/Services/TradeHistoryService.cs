/*
 * Fetches account history for a UTC time range by passing the range and cancellation token
 * straight to the client's Account API given at construction.
 */
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Trading.History;

namespace GARVARIA.Infrastructure.Services;

public sealed class TradeHistoryService
{
    private readonly BriveTraClient _uniClient;

    public TradeHistoryService(BriveTraClient uniClient)=> _uniClient = uniClient;


    public Task<IReadOnlyList<AccountHistory>> GetAccountHistoryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
        => _uniClient.Account.GetAccountHistory(fromUtc, toUtc, ct);
}
