using System.Collections.Concurrent;
using BriveTra.Client.Session;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Maintains a local cache of symbols for efficient symbol ID/name translation.
/// The server uses SymbolIds for efficiency on critical paths (high-frequency price data),
/// while this service allows UI components to work with human-readable names.
/// Thread-safe service that loads symbols after successful authentication.
/// </summary>
public class SymbolCacheService
{
    /// <summary>
    /// These are three views of the same symbols: by ID, by upper-cased name, and by upper-cased
    /// name with "/", "_" and "-" removed. Names that differ only by separators share one
    /// normalized key, and the last one stored wins. For example, "XAU/USD" and "XAU_USD" both map
    /// to "XAUUSD".
    /// </summary>
    private readonly ConcurrentDictionary<SymbolId, Symbol> _symbolsById = new();
    private readonly ConcurrentDictionary<string, Symbol> _symbolsByName = new();
    private readonly ConcurrentDictionary<string, Symbol> _symbolsByNormalizedName = new();
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private Task? _backgroundLoadTask;
    private bool _isLoading;
    private int _liveSyncStarted;
    /// <summary>
    /// Incremented by ResetForNewSession. A load compares it before and after the server call and
    /// drops a response that belongs to an earlier session.
    /// </summary>
    private int _sessionGeneration;

    /// <summary>
    /// Normalizes a symbol name for fuzzy matching by removing common separators.
    /// Examples: "AUD/SGD" → "AUDSGD", "XAU_USD" → "XAUUSD", "BTC-USD" → "BTCUSD"
    /// </summary>
    private static string NormalizeSymbolName(string name)
    {
        return name.Replace("/", "")
                   .Replace("_", "")
                   .Replace("-", "")
                   .ToUpperInvariant();
    }

    /// <summary>
    /// Gets whether symbols have been loaded and cached.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Gets the total number of cached symbols.
    /// </summary>
    public int Count => _symbolsById.Count;

    /// <summary>
    /// Event raised when symbols have been successfully loaded and cached.
    /// </summary>
    public event EventHandler<int>? SymbolsLoaded;

    /// <summary>
    /// Initializes symbols on the background thread. Called immediately after successful authentication.
    /// Uses Task.Run to ensure authentication thread is not delayed.
    /// </summary>
    public void InitializeAsync()
    {
        // Live sync is attached before the loaded check, so it is set up even when symbols are
        // already loaded.
        EnsureLiveSync();
        if (_isLoading || IsLoaded)
            return;

        _backgroundLoadTask = Task.Run(async () => await LoadSymbolsAsync());
    }

    /// <summary>
    /// Loads symbols from the server and caches them by ID and name.
    /// Thread-safe with double-check after acquiring lock.
    /// </summary>
    public async Task LoadSymbolsAsync(bool force = false)
    {
        await _loadLock.WaitAsync();
        try
        {
            // Read after taking the lock, so a load that queued behind ResetForNewSession sees the
            // new generation.
            var generation = Volatile.Read(ref _sessionGeneration);

            // Double-check inside lock in case another thread loaded while we waited
            if (!force && IsLoaded)
                return;

            if (!force && _isLoading)
                return;

            _isLoading = true;

            var client = BriveTraClientService.Instance.Client;
            // A missing client or a failed response leaves the existing entries and IsLoaded
            // unchanged, and the finally still releases the lock.
            if (client is null)
                return;

            var response = await client.MarketData.GetAllSymbolsAsync();

            if (response?.Success != true || response.Data == null)
                return;

            // A reset during the await bumped the generation, so the previous session's symbols
            // are discarded instead of being written into the freshly cleared cache.
            if (generation != Volatile.Read(ref _sessionGeneration))
                return;

            var symbols = response.Data as ICollection<Symbol> ?? response.Data.ToList();

            // Readers are not blocked during the rebuild. Between these clears and the end of the
            // loop, lookups can miss symbols that are about to be re-added.
            _symbolsById.Clear();
            _symbolsByName.Clear();
            _symbolsByNormalizedName.Clear();

            foreach (var symbol in symbols)
            {
                _symbolsById[symbol.Id] = symbol;
                _symbolsByName[symbol.Name.ToUpperInvariant()] = symbol;
                _symbolsByNormalizedName[NormalizeSymbolName(symbol.Name)] = symbol;
            }

            // Set only after all three maps are filled. The event is raised on the loading thread
            // while the lock is still held.
            IsLoaded = true;
            SymbolsLoaded?.Invoke(this, _symbolsById.Count);
        }
        catch (Exception)
        {
            // Silent failure - the cache stays unloaded
        }
        finally
        {
            _isLoading = false;
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Gets a symbol by its ID. Returns null if not found.
    /// </summary>
    public Symbol? GetSymbolById(SymbolId id)
    {
        return _symbolsById.TryGetValue(id, out var symbol) ? symbol : null;
    }

    /// <summary>
    /// Gets a symbol by its name. Returns null if not found.
    /// Tries exact match first, then normalized match to handle format differences (e.g., AUD/SGD vs AUD_SGD).
    /// </summary>
    public Symbol? GetSymbolByName(string name)
    {
        // Exact lookup is case-insensitive through upper-casing: "eurusd" finds "EURUSD".
        // "xau-usd" misses there and falls through to the normalized key "XAUUSD".
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Try exact match first (fastest)
        if (_symbolsByName.TryGetValue(name.ToUpperInvariant(), out var symbol))
            return symbol;

        // Try normalized match (handles XAU/USD vs XAU_USD, BTC-USD, etc.)
        return _symbolsByNormalizedName.TryGetValue(NormalizeSymbolName(name), out symbol) ? symbol : null;
    }

    /// <summary>
    /// Tries to get a symbol by ID. Returns true if found.
    /// </summary>
    public bool TryGetSymbolById(SymbolId id, out Symbol? symbol)
    {
        return _symbolsById.TryGetValue(id, out symbol);
    }

    /// <summary>
    /// Tries to get a symbol by name. Returns true if found.
    /// Tries exact match first, then normalized match to handle format differences.
    /// </summary>
    public bool TryGetSymbolByName(string name, out Symbol? symbol)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            symbol = null;
            return false;
        }

        // Try exact match first
        if (_symbolsByName.TryGetValue(name.ToUpperInvariant(), out symbol))
            return true;

        // Try normalized match
        return _symbolsByNormalizedName.TryGetValue(NormalizeSymbolName(name), out symbol);
    }

    /// <summary>
    /// Gets all cached symbols.
    /// </summary>
    public IEnumerable<Symbol> GetAllSymbols()
    {
        return _symbolsById.Values;
    }

    /// <summary>
    /// Checks if a symbol with the given name exists in the cache.
    /// </summary>
    public bool IsSymbolAvailable(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // While nothing is cached, every name counts as available, so checks made before the first
        // load or after Clear reject nothing.
        if (_symbolsById.IsEmpty)
            return true;

        // Only the upper-cased exact name is checked here. Separator variants such as "EUR_USD"
        // for "EUR/USD" are not tried.
        return _symbolsByName.ContainsKey(name.ToUpperInvariant());
    }

    /// <summary>
    /// Checks if a symbol with the given ID exists in the cache.
    /// </summary>
    public bool IsSymbolAvailable(SymbolId id)
    {
        // Same rule as the name overload: an empty cache reports every ID as available.
        if (_symbolsById.IsEmpty)
            return true;

        return _symbolsById.ContainsKey(id);
    }

    /// <summary>
    /// Searches symbols by name (case-insensitive substring match).
    /// </summary>
    public IEnumerable<Symbol> SearchSymbols(string searchTerm, int maxResults = 50)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
            return [];

        // A symbol matches when its upper-cased name contains the term or its normalized name
        // contains the normalized term, so "xau/" matches "XAU_USD" through "XAU". The query is
        // lazy and runs against the cache as it is when enumerated. A maxResults of 0 gives
        // nothing.
        var term = searchTerm.ToUpperInvariant();
        var normalizedTerm = NormalizeSymbolName(searchTerm);
        return _symbolsByName.Values
            .Where(s => s.Name.ToUpperInvariant().Contains(term) ||
                       NormalizeSymbolName(s.Name).Contains(normalizedTerm))
            .Take(maxResults);
    }

    /// <summary>
    /// Refreshes the symbol cache from the server.
    /// Useful when symbols are added/updated on the server.
    /// </summary>
    public async Task RefreshSymbolsAsync()
    {
        // Cleared first so that WaitForLoadAsync waits and live events are ignored during the
        // reload. If the reload fails, the old entries remain but IsLoaded stays false.
        IsLoaded = false;
        await LoadSymbolsAsync(force: true);
    }

    /// <summary>
    /// Clears per-session BriveTra state and reloads symbols for the new session.
    /// Must be called before reconnecting to a new server so stale subscriptions
    /// and old server IDs don't contaminate the new session.
    /// </summary>
    public void ResetForNewSession()
    {
        EnsureLiveSync();

        try
        {
            // These singletons are cleared before the local cache. A failure here does not stop
            // the reset.
            BriveTra.Trading.Symbols.SymbolRepository.Instance.Clear();
            BriveTra.Trading.Symbols.SymbolParametersCache.Instance.Clear();
        }
        catch (Exception)
        {
            // Best-effort: continue with fresh session even if clear fails.
        }

        Clear();
        // Incremented after Clear so that a load still waiting on the server discards its result
        // instead of refilling the cache from the previous session.
        System.Threading.Interlocked.Increment(ref _sessionGeneration);

        // force bypasses the IsLoaded check, so the reload runs even if an earlier load had
        // completed.
        _backgroundLoadTask = Task.Run(async () => await LoadSymbolsAsync(force: true));
    }

    /// <summary>
    /// Waits for symbols to finish loading, up to a timeout.
    /// Useful when a component needs symbols loaded before processing data.
    /// </summary>
    /// <param name="timeoutMs">Maximum time to wait in milliseconds</param>
    /// <returns>True if symbols are loaded, false if timed out</returns>
    public async Task<bool> WaitForLoadAsync(int timeoutMs = 10000)
    {
        if (IsLoaded)
            return true;

        // If background load hasn't started yet, start it now
        if (_backgroundLoadTask == null)
            InitializeAsync();

        // Wait for the background task to complete (with timeout)
        var backgroundTask = _backgroundLoadTask;
        if (backgroundTask == null)
            return false;

        // Returns true only when the background task finishes within the timeout and the load
        // succeeded. On timeout the background load keeps running.
        var completedTask = await Task.WhenAny(backgroundTask, Task.Delay(timeoutMs));
        return completedTask == backgroundTask && IsLoaded;
    }

    /// <summary>
    /// Clears the cache. For testing or session cleanup purposes.
    /// </summary>
    public void Clear()
    {
        _symbolsById.Clear();
        _symbolsByName.Clear();
        _symbolsByNormalizedName.Clear();
        IsLoaded = false;
    }

    // ========================================
    // Live Symbol Sync (Manager → UI)
    // ========================================

    /// <summary>
    /// Event raised when a symbol is created, updated, or deleted via live sync.
    /// The string parameter is the symbol name.
    /// </summary>
    public event EventHandler<string>? SymbolLiveChanged;

    /// <summary>
    /// Subscribes to the singleton ManagerEventBus for symbol change events.
    /// </summary>
    public void EnsureLiveSync()
    {
        // Exchange makes the subscription happen once even when callers race. Nothing in this
        // class removes the handler.
        if (System.Threading.Interlocked.Exchange(ref _liveSyncStarted, 1) == 1)
            return;

        ManagerEventBus.Instance.SymbolChanged += OnBackOfficeSymbolChanged;
    }

    /// <summary>
    /// Handles live symbol changes from the singleton ManagerEventBus.
    /// Called on a background thread - raise SymbolLiveChanged for UI marshalling done by subscribers.
    /// </summary>
    private void OnBackOfficeSymbolChanged(object? sender, SymbolChangeEventArgs e)
    {
        try
        {
            // Events that arrive before the first successful load, or during a refresh, are
            // dropped.
            if (!IsLoaded)
                return;

            switch (e.EventType)
            {
                case EnEventType.NewSymbol:
                case EnEventType.UpdateSymbol:
                case EnEventType.UpdateClientSymbolParameters:
                    if (e.Symbol != null)
                        ApplySymbolUpdate(e.Symbol);
                    break;

                case EnEventType.DeleteSymbol:
                    // The event's SymbolId is preferred. The attached Symbol's ID is used only
                    // when no ID is supplied.
                    if (e.SymbolId.HasValue)
                        RemoveSymbol(e.SymbolId.Value);
                    else if (e.Symbol != null)
                        RemoveSymbol(e.Symbol.Id);
                    break;
            }
        }
        catch (Exception)
        {
            // Silent: a transient listener failure must not break symbol sync.
        }
    }

    /// <summary>
    /// Adds or updates a symbol in the local cache and notifies subscribers.
    /// </summary>
    private void ApplySymbolUpdate(Symbol symbol)
    {
        // Remove old name entries if the symbol existed under a different name
        if (_symbolsById.TryGetValue(symbol.Id, out var existing) &&
            existing is not null &&
            !string.Equals(existing.Name, symbol.Name, StringComparison.OrdinalIgnoreCase))
        {
            _symbolsByName.TryRemove(existing.Name.ToUpperInvariant(), out _);
            _symbolsByNormalizedName.TryRemove(NormalizeSymbolName(existing.Name), out _);
        }

        // Old name keys are removed above only when the rename changes more than letter case. A
        // case-only change maps to the same upper-cased key and is overwritten here.
        _symbolsById[symbol.Id] = symbol;
        _symbolsByName[symbol.Name.ToUpperInvariant()] = symbol;
        _symbolsByNormalizedName[NormalizeSymbolName(symbol.Name)] = symbol;

        SymbolLiveChanged?.Invoke(this, symbol.Name);
    }

    /// <summary>
    /// Removes a symbol from the local cache and notifies subscribers.
    /// </summary>
    private void RemoveSymbol(SymbolId id)
    {
        // An unknown ID returns without raising SymbolLiveChanged.
        if (!_symbolsById.TryRemove(id, out var existing) || existing is null)
            return;

        _symbolsByName.TryRemove(existing.Name.ToUpperInvariant(), out _);
        _symbolsByNormalizedName.TryRemove(NormalizeSymbolName(existing.Name), out _);

        SymbolLiveChanged?.Invoke(this, existing.Name);
    }
}
