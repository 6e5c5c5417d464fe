/*
 * Fetches the server's clock from the "/api/ServerTime" endpoint through the injected REST client
 * and logs each attempt. A null response is logged as a warning but still returned to the caller.
 * Any exception is logged and then rethrown to the caller.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Common;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Utilities.Services;

public sealed class ServerTimeService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;

    public ServerTimeService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LogManager.Instance.GetLogger(nameof(ServerTimeService));
    }

    public async Task<ServerTimeModel> GetServerTimeAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("Fetching server time");
        try
        {
            var response = await _apiClient.GetAsync<ServerTimeModel>("/api/ServerTime", cancellationToken);
            if (response == null)
            {
                _logger.Warning("Server time response was empty");
            }

            return response;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to fetch server time", ex);
            // The bare throw keeps the original exception and its stack trace.
            throw;
        }
    }
}
