using System;
using System.Collections.Generic;

using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// Defines operations for managing and querying trading symbols.
/// </summary>
/// <remarks>The ISymbolRepository interface provides methods for adding, updating, removing, and retrieving
/// symbol data, as well as for managing symbol volume settings. Implementations of this interface are typically used in
/// trading systems or financial applications to encapsulate and provide access to symbol information in a centralized,
/// testable manner. All methods are synchronous; asynchronous behavior is not supported.</remarks>
public interface ISymbolRepository
{
    /// <summary>
    /// Gets the total number of symbols stored in the local storage.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Adds a new symbol to the repository.
    /// </summary>
    void Add(Symbol symbol);

    /// <summary>
    /// Adds a collection of symbols to the repository.
    /// </summary>
    void AddRange(IEnumerable<Symbol> symbols);

    /// <summary>
    /// Updates the specified symbol in the repository.
    /// </summary>
    void Update(Symbol symbol);

    /// <summary>
    /// Adds or updates the specified symbol in the repository. If the symbol already exists, it is updated; otherwise,
    /// it is added.
    /// </summary>
    void AddOrUpdate(Symbol symbol);

    /// <summary>
    /// Removes the symbol with the specified identifier from the repository.
    /// </summary>
    bool Remove(SymbolId symbolId);

    /// <summary>
    /// Retrieves the symbol associated with the specified identifier.
    /// </summary>
    Symbol? Get(SymbolId symbolId);

    /// <summary>
    /// Retrieves a symbol by its name from the local storage.
    /// </summary>
    Symbol? GetByName(string symbolName);

    /// <summary>
    /// Retrieves all symbols stored in the local storage.
    /// </summary>
    IEnumerable<Symbol> GetAll();

    /// <summary>
    /// Searches for symbols in the local storage that match the specified query.
    /// </summary>
    IEnumerable<Symbol> Search(string query);

    /// <summary>
    /// Determines whether a symbol with the specified identifier exists in the local storage.
    /// </summary>
    bool Exists(SymbolId symbolId);

    /// <summary>
    /// Determines whether a symbol with the specified name exists in the local storage.
    /// </summary>
    bool ExistsByName(string symbolName);

    /// <summary>
    /// Clears all symbols from the local storage.
    /// </summary>
    void Clear();

    // --- Volumes ---
    /// <summary>
    /// Gets volume range for symbol id.
    /// </summary>
    SymbolVolumeRange? GetVolumeRange(SymbolId symbolId);

    /// <summary>
    /// Gets volume range for symbol name.
    /// </summary>
    SymbolVolumeRange? GetVolumeRange(string symbolName);

    // --- Trading times & statuses ---
    /// <summary>
    /// Gets trading times for symbol id.
    /// </summary>
    TradingTimes? GetTradingTimes(SymbolId symbolId);

    /// <summary>
    /// Gets trading times for symbol name.
    /// </summary>
    TradingTimes? GetTradingTimes(string symbolName);

    /// <summary>
    /// Gets trade status for symbol id.
    /// </summary>
    EnTradeStatus? GetTradeStatus(SymbolId symbolId);
    /// <summary>
    /// Gets trade status for symbol name.
    /// </summary>
    EnTradeStatus? GetTradeStatus(string symbolName);

    /// <summary>
    /// Gets trade type for symbol id.
    /// </summary>
    EnTradeType? GetTradeType(SymbolId symbolId);
    /// <summary>
    /// Gets trade type for symbol name.
    /// </summary>
    EnTradeType? GetTradeType(string symbolName);

    /// <summary>
    /// Gets trade mode for symbol id.
    /// </summary>
    EnTradeMode? GetTradeMode(SymbolId symbolId);
    /// <summary>
    /// Gets trade mode for symbol name.
    /// </summary>
    EnTradeMode? GetTradeMode(string symbolName);

    // --- Convenience right-now check ---
    /// <summary>
    /// Checks if a given volume is tradable for a symbol id.
    /// </summary>
    SymbolTradabilityResult IsTradable(SymbolId symbolId, double volume, EnSideType side, DateTime? utcNow = null);
    /// <summary>
    /// Checks if a given volume is tradable for a symbol name.
    /// </summary>
    SymbolTradabilityResult IsTradable(string symbolName, double volume, EnSideType side, DateTime? utcNow = null);
}
