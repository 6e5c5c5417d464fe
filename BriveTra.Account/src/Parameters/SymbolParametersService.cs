using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Account.Parameters;

/// <summary>
/// Service for loading symbol parameters
/// </summary>
public sealed class SymbolParametersService
{
    private readonly IRestApiClient _apiClient;
    private readonly ParametersCache _cache;
    private readonly FileLogger _logger;
    public SymbolParametersService(IRestApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _cache = ParametersCache.Instance;
        _logger = LogManager.Instance.GetLogger("SymbolParametersService");
    }

    /// <summary>
    /// Load symbol parameters from API
    /// </summary>
    public async Task<List<SymbolParameters>> LoadSymbolParametersAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Check cache first
        if (!forceRefresh && _cache.HasSymbolParameters())
        {
            return _cache.GetAllSymbolParameters();
        }

        try
        {
            // Get current user ID
            var userId = SessionContextManager.Instance.ClientId;

            var requestData = new
            {
                ClientId = userId
            };

            // Call API
            var parameters = await _apiClient.PostAsync<object, List<SymbolParameters>>(
                "/api/Clients/SymbolsParameters", requestData, cancellationToken);

            // Null is returned to the caller as an empty list and is not cached.
            if (parameters != null)
            {
                // Cache the parameters
                _cache.SetSymbolParameters(parameters);
                _logger.Info($"Symbol parameters loaded and cached  Count: {parameters.Count}");
                return parameters;
            }

            _logger.Warning("No symbol parameters received");
            return new List<SymbolParameters>();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load symbol parameters", ex);
            throw;
        }
    }

    /// <summary>
    /// Get cached symbol parameters by ID (synchronous)
    /// </summary>
    public SymbolParameters GetSymbolParameters(SymbolId symbolId)
    {
        return _cache.GetSymbolParameters(symbolId);
    }

    /// <summary>
    /// Get all cached symbol parameters
    /// </summary>
    public List<SymbolParameters> GetAllSymbolParameters()
    {
        return _cache.GetAllSymbolParameters();
    }

    /// <summary>
    /// Check if symbol parameters are cached
    /// </summary>
    public bool HasCachedParameters()
    {
        return _cache.HasSymbolParameters();
    }

    /// <summary>
    /// Get count of cached symbol parameters
    /// </summary>
    public int GetSymbolCount()
    {
        return _cache.GetSymbolParametersCount();
    }

    /// <summary>
    /// Clear cached symbol parameters
    /// </summary>
    public void ClearCache()
    {
        _cache.ClearCache();
        _logger.Info("Symbol parameters cache cleared");
    }
}
