using System.Collections.Generic;

using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// Provides an abstraction for storing and retrieving market tick quotes in memory, keyed by symbol identifier.
/// </summary>
/// <remarks>The ITickRepository interface defines methods for managing tick data within a trading session or
/// application scope. Implementations are typically used to cache and organize the latest market tick quotes for fast
/// access and user preference storage. This interface is suitable for scenarios such as session-based quote handling,
/// in-memory caching, or maintaining user-specific market data state. All operations are synchronous and operate on
/// in-memory collections; the interface is not intended for persistent storage or cross-session data access.</remarks>
public interface ITickRepository
{
    /// <summary>
    /// Gets total number of ticks stored.
    /// </summary>
    int Count { get; }
    /// <summary>
    /// Adds or updates tick that ticket related to symbol id.
    /// </summary>
    void AddOrUpdate(MarketTickQuote tick);

    /// <summary>
    /// Adds or updates ticks that ticket related to symbol id.
    /// </summary>
    void AddOrUpdateRange(IEnumerable<MarketTickQuote> ticks);

    /// <summary>
    /// Gets tick by symbol id. Returns null if not found.
    /// </summary>
    MarketTickQuote? Get(SymbolId symbolId);

    /// <summary>
    /// Gets all ticks.
    /// </summary>
    IEnumerable<MarketTickQuote> GetAll();

    /// <summary>
    /// Gets true if tick with symbol id exists.
    /// </summary>
    bool Exists(SymbolId symbolId);

    /// <summary>
    /// Removes tick by symbol id.
    /// </summary>
    bool Remove(SymbolId symbolId);

    /// <summary>
    /// Clears all stored ticks from the in-memory cache.
    /// </summary>
    void Clear();
}
