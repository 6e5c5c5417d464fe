using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Parameters;
/// <summary>
/// Thread-safe cache for symbol and general parameters
/// </summary>
public sealed class ParametersCache
{
    private static readonly Lazy<ParametersCache> _instance =
           new(static () => new ParametersCache());

    private readonly FileLogger _logger;
    /// <summary>
    /// volatile so readers on other threads see a newly set reference without taking a lock.
    /// </summary>
    private volatile GeneralParameters _generalParameters;
    /// <summary>
    /// Replaced as a whole on reload or clear instead of cleared in place, so readers never see a
    /// half-filled set.
    /// </summary>
    private volatile ConcurrentDictionary<SymbolId, SymbolParameters> _symbolParameters;

    private ParametersCache()
    {
        _generalParameters = null;
        _symbolParameters = new ConcurrentDictionary<SymbolId, SymbolParameters>();
        _logger = LogManager.Instance.GetLogger("ParametersCache");
        _logger.Info("ParametersCache initialized");
    }

    public static ParametersCache Instance => _instance.Value;
    /// <summary>
    /// Store general parameters in cache
    /// </summary>
    public void SetGeneralParameters(GeneralParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        _generalParameters = parameters;
        _logger.Info("General parameters cached");
    }

    /// <summary>
    /// Get cached general parameters
    /// </summary>
    public GeneralParameters GetGeneralParameters() => _generalParameters;

    /// <summary>
    /// Store symbol parameters list in cache
    /// </summary>
    public void SetSymbolParameters(List<SymbolParameters> symbolParametersList)
    {
        ArgumentNullException.ThrowIfNull(symbolParametersList);

        var newDictionary = new ConcurrentDictionary<SymbolId, SymbolParameters>();
        foreach (var symbol in symbolParametersList)
        {
            // Duplicate symbol ids in the list keep the last entry; the logged count is the list
            // size, not the distinct count.
            newDictionary[symbol.SymbolId] = symbol;
        }

        _symbolParameters = newDictionary;
        _logger.Info($"Symbol parameters cached Count: {symbolParametersList.Count}");
    }

    /// <summary>
    /// Add or update single symbol parameter
    /// </summary>
    public void AddOrUpdateSymbolParameter(SymbolParameters symbolParameter)
    {
        ArgumentNullException.ThrowIfNull(symbolParameter);

        // Writes into the current dictionary; if a reload swaps it in at the same moment, this
        // update can be lost.
        _symbolParameters[symbolParameter.SymbolId] = symbolParameter;

        _logger.Info($"Symbol parameter updated for SymbolId: {symbolParameter.SymbolId}");
    }

    /// <summary>
    /// Get cached symbol parameter by ID
    /// </summary>
    public SymbolParameters GetSymbolParameters(SymbolId symbolId)
    {
        _symbolParameters.TryGetValue(symbolId, out var parameters);
        return parameters;
    }

    /// <summary>
    /// Get all cached symbol parameters
    /// </summary>
    public List<SymbolParameters> GetAllSymbolParameters()
    {
        // Returns a copy, so callers may change the list without touching the cache.
        return _symbolParameters.Values.ToList();
    }

    /// <summary>
    /// Check if general parameters are cached
    /// </summary>
    public bool HasGeneralParameters() => _generalParameters is not null;

    /// <summary>
    /// Check if symbol parameters are cached
    /// </summary>
    public bool HasSymbolParameters() => !_symbolParameters.IsEmpty;

    /// <summary>
    /// Resets both general and symbol parameters.
    /// </summary>
    public void ClearCache()
    {
        _generalParameters = null;
        _symbolParameters = new ConcurrentDictionary<SymbolId, SymbolParameters>();

        _logger.Info("Cache cleared");
    }

    public int GetSymbolParametersCount() => _symbolParameters.Count;
}
