/*
 * Serves symbol data from a repository-backed cache and fills that cache from REST endpoints when
 * a lookup misses. Each async lookup first asks the repository. On a miss it calls the API with
 * the session's client id, stores any non-null result back into the repository, and wraps the
 * outcome in an ApiResponse. The _allSymbolsLoaded flag, set and read only inside
 * GetAllSymbolsAsync, records that a full list has been stored; SearchSymbolsAsync reaches it by
 * calling GetAllSymbolsAsync on a miss. Each async method catches every exception, including
 * cancellation exceptions, and turns it into a failed response rather than letting it propagate.
 */
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Session;

namespace BriveTra.Trading.Symbols;

/// <summary>
/// Service that keeps the symbols cache populated and
/// fans out to the REST API on cache misses.
///
/// All read methods are async and return <see cref="ApiResponse{T}"/>.
/// The <c>GetCached*</c> helpers are synchronous and read the cache only.
/// </summary>
public sealed class SymbolService : ISymbolService
{
    private readonly IRestApiClient _apiClient;
    private readonly FileLogger _logger;
    private readonly ISymbolRepository _repository;
    /// <summary>
    /// Marked volatile because it is written after an awaited API call and read by later calls that
    /// may run on other threads; it starts false, so the first GetAllSymbolsAsync call always goes
    /// to the API.
    /// </summary>
    private volatile bool _allSymbolsLoaded;

    public SymbolService(IRestApiClient apiClient, ISymbolRepository repository)
    {
        // Both dependencies are required and rejected with ArgumentNullException when null; the
        // logger comes from the shared LogManager rather than from the caller.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = LogManager.Instance.GetLogger(nameof(SymbolService));
    }

    /// <summary>
    /// Returns a snapshot of every symbol.
    /// Until a full list has been loaded the API is called and the cache populated;
    /// after that the symbols are served from the cache.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<Symbol>>>
        GetAllSymbolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug("Fetching all symbols.");

            // The cache is served only after a full list has been loaded, so a partial set
            // (for example one symbol added by GetSymbolByIdAsync) still triggers the API call.
            var cached = _repository.GetAll();
            // Both conditions must hold to serve the cache. If the API once returned an empty
            // list, the flag is true but the repository holds nothing, so every later call goes
            // back to the API instead of serving an empty cache forever.
            if (_allSymbolsLoaded && cached.Any())
            {
                _logger.Debug("Returned cached symbols.");
                return new ApiResponse<IEnumerable<Symbol>>
                {
                    Success = true,
                    Data = cached
                };
            }

            // The client id is read from the session on every call, so a request always carries
            // the id current at that moment rather than one captured at construction.
            var clientId = SessionContextManager.Instance.ClientId;
            var symbols = await _apiClient.PostAsync<object, IEnumerable<Symbol>>(
                "/api/Symbols/All",
                new { ClientId = clientId },
                cancellationToken);

            // Only null counts as failure; an empty but non-null list is stored, marks the list as
            // loaded and is returned as Success with no items.
            if (symbols != null)
            {
                _repository.AddRange(symbols);
                // The flag is raised only after AddRange, so a caller that sees it set finds the
                // symbols already in the repository.
                _allSymbolsLoaded = true;
                _logger.Debug("Fetched symbols from API.");
                return new ApiResponse<IEnumerable<Symbol>>
                {
                    Success = true,
                    Data = symbols
                };
            }

            _logger.Warning("Failed to fetch symbols: empty response.");
            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = "Failed to fetch symbols"
            };
        }
        catch (Exception ex)
        {
            // Failures, including a cancelled token, end here and come back as Success false with
            // the exception text in Message, so callers must check Success rather than catch.
            _logger.Error("Error fetching symbols.", ex);
            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = $"Error fetching symbols: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns the symbol group tree. Always goes to the API.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<SymbolsGroup>>>
        GetTreeSymbolsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug("Fetching symbol tree.");

            // Unlike the symbol lookups, the group tree is neither read from nor written to the
            // repository, so each call costs a request.
            var groups = await _apiClient.GetAsync<IEnumerable<SymbolsGroup>>(
                "/api/SymbolsGroup/All",
                cancellationToken);

            if (groups != null)
            {
                _logger.Debug("Fetched symbol tree.");
                return new ApiResponse<IEnumerable<SymbolsGroup>>
                {
                    Success = true,
                    Data = groups
                };
            }

            _logger.Warning("Failed to fetch symbol tree: empty response.");
            return new ApiResponse<IEnumerable<SymbolsGroup>>
            {
                Success = false,
                Message = "Failed to fetch symbols"
            };
        }
        catch (Exception ex)
        {
            _logger.Error("Error fetching symbol tree.", ex);
            return new ApiResponse<IEnumerable<SymbolsGroup>>
            {
                Success = false,
                Message = $"Error fetching symbols: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns a single symbol. Cache miss triggers an API call,
    /// which repopulates the cache.
    /// </summary>
    public async Task<ApiResponse<Symbol>> GetSymbolByIdAsync(
        SymbolId symbolId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Fetching symbol by id: {symbolId}.");

            var cached = _repository.Get(symbolId);
            // A null from the repository is treated as a cache miss and is the only case that
            // reaches the API.
            if (cached != null)
            {
                _logger.Debug($"Returned cached symbol: {symbolId}.");
                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = cached
                };
            }

            var clientId = SessionContextManager.Instance.ClientId;
            var symbol = await _apiClient.PostAsync<object, Symbol>(
                "/api/Symbols/SymbolById",
                new GetSymbolByIdRequest
                {
                    ClientId = clientId,
                    Id = symbolId
                },
                cancellationToken);

            if (symbol != null)
            {
                // Adding one symbol does not set _allSymbolsLoaded, so a later GetAllSymbolsAsync
                // still fetches the full list.
                _repository.AddOrUpdate(symbol);
                _logger.Debug($"Fetched symbol from API: {symbolId}.");
                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = symbol
                };
            }

            _logger.Warning($"Failed to fetch symbol {symbolId}: empty response.");
            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Failed to fetch symbol"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching symbol {symbolId}.", ex);
            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = $"Error fetching symbol: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns a single symbol by name. Cache-first; a cache miss
    /// triggers an API call, which repopulates the cache.
    /// </summary>
    public async Task<ApiResponse<Symbol>> GetSymbolByNameAsync(
        string symbolName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Null, empty or whitespace-only names are rejected before the cache or API is
            // touched, and the result is a failed response, not an exception.
            if (string.IsNullOrWhiteSpace(symbolName))
            {
                _logger.Warning("Symbol name was empty when fetching by name.");
                return new ApiResponse<Symbol>
                {
                    Success = false,
                    Message = "Symbol name cannot be empty"
                };
            }

            var cached = _repository.GetByName(symbolName);
            if (cached != null)
            {
                _logger.Debug($"Returned cached symbol by name: {symbolName}.");
                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = cached
                };
            }

            var clientId = SessionContextManager.Instance.ClientId;
            var symbol = await _apiClient.PostAsync<object, Symbol>(
                "/api/Symbols/SymbolByName",
                new GetSymbolByNameRequest
                {
                    ClientId = clientId,
                    Name = symbolName
                },
                cancellationToken);

            if (symbol != null)
            {
                _repository.AddOrUpdate(symbol);
                _logger.Debug($"Fetched symbol from API by name: {symbolName}.");
                return new ApiResponse<Symbol>
                {
                    Success = true,
                    Data = symbol
                };
            }

            _logger.Warning($"Failed to fetch symbol {symbolName}: empty response.");
            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = "Failed to fetch symbol"
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error fetching symbol by name {symbolName}.", ex);
            return new ApiResponse<Symbol>
            {
                Success = false,
                Message = $"Error fetching symbol: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Searches symbols in the cache. When nothing matches, the full
    /// list is refreshed via <see cref="GetAllSymbolsAsync"/> and the
    /// search is run again.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<Symbol>>> SearchSymbolsAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Debug($"Searching symbols with query: {query}.");

            // With a warm cache a non-empty match returns here without any network call.
            var cached = _repository.Search(query);
            if (cached.Any())
            {
                _logger.Debug($"Returned cached symbol search results for query: {query}.");
                return new ApiResponse<IEnumerable<Symbol>>
                {
                    Success = true,
                    Data = cached
                };
            }

            // Cache miss → refresh the full list then re-search.
            await GetAllSymbolsAsync(cancellationToken);
            cached = _repository.Search(query);

            // An empty match after the refresh is still reported as Success with an empty
            // sequence; callers tell "no match" apart by Data being empty, not by Success.
            _logger.Debug($"Fetched symbol search results from cache after refresh for query: {query}.");
            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = true,
                Data = cached
            };
        }
        catch (Exception ex)
        {
            _logger.Error($"Error searching symbols with query {query}.", ex);
            return new ApiResponse<IEnumerable<Symbol>>
            {
                Success = false,
                Message = $"Error searching symbols: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Cache-only accessor for synchronous callers.
    /// </summary>
    public IEnumerable<Symbol> GetCachedSymbols()
    {
        _logger.Debug("Fetching cached symbols.");
        // Never calls the API, so before any load this returns whatever the repository holds,
        // possibly nothing.
        return _repository.GetAll();
    }

    /// <summary>Cache-only single-symbol lookup by id.</summary>
    public Symbol GetCachedSymbol(SymbolId symbolId)
    {
        _logger.Debug($"Fetching cached symbol: {symbolId}.");
        // A miss is not filled from the API; the caller receives whatever the repository returns
        // for an unknown id.
        return _repository.Get(symbolId);
    }

    /// <summary>Cache-only single-symbol lookup by name.</summary>
    public Symbol GetCachedSymbolByName(string symbolName)
    {
        _logger.Debug($"Fetching cached symbol by name: {symbolName}.");
        return _repository.GetByName(symbolName);
    }
}
