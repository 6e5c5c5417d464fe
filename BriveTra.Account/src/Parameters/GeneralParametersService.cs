using System;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Parameters;
/// <summary>
/// Service for loading general parameters
/// Follow HEDGING rules - thin service layer, no personal data in throw messages
/// </summary>
public sealed class GeneralParametersService
{
    private readonly IRestApiClient _apiClient;
    private readonly ParametersCache _cache;
    private readonly FileLogger _logger;

    public GeneralParametersService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _cache = ParametersCache.Instance;
        _logger = LogManager.Instance.GetLogger("GeneralParametersService");
    }

    /// <summary>
    /// Load general parameters from API
    /// </summary>
    public async Task<GeneralParameters> LoadGeneralParametersAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Check cache first
        if (!forceRefresh && _cache.HasGeneralParameters())
        {
            _logger.Info("Returning cached general parameters");
            return _cache.GetGeneralParameters();
        }

        _logger.Info("Fetching general parameters from API");

        try
        {
            // Get current user ID
            var userId = SessionContextManager.Instance.ClientId;

            var requestData = new
            {
                ClientId = userId
            };

            // Call API
            var parameters = await _apiClient.PostAsync<object, GeneralParameters>(
                "/api/Clients/GeneralParameters", requestData, cancellationToken);

            // A null result is not cached, so the next call fetches again.
            if (parameters != null)
            {
                // Cache the parameters
                _cache.SetGeneralParameters(parameters);
                _logger.Info("General parameters loaded and cached");
                return parameters;
            }

            _logger.Warning("No general parameters received");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load general parameters", ex);
            // Rethrown after logging; the cache keeps whatever it held before.
            throw;
        }
    }

    /// <summary>
    /// Get cached general parameters (synchronous)
    /// </summary>
    public GeneralParameters GetCachedGeneralParameters()
    {
        return _cache.GetGeneralParameters();
    }

    /// <summary>
    /// Check if general parameters are cached
    /// </summary>
    public bool HasCachedParameters()
    {
        return _cache.HasGeneralParameters();
    }

    /// <summary>
    /// Clear cached parameters
    /// </summary>
    public void ClearCache()
    {
        _cache.ClearCache();
        _logger.Info("General parameters cache cleared");
    }

}
