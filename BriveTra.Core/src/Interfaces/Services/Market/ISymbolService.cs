using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Market;

/// <summary>
/// Defines a service for accessing symbol information by symbol name or symbol id.
/// </summary>
public interface ISymbolService
{
    /// <summary>
    /// Retrieves information for a symbols.
    /// </summary>
    Task<ApiResponse<IEnumerable<Symbol>>> GetAllSymbolsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a tree of symbols.
    /// </summary>
    Task<ApiResponse<IEnumerable<SymbolsGroup>>> GetTreeSymbolsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves information for a specific symbol identified by its unique symbol ID.
    /// </summary>
    Task<ApiResponse<Symbol>> GetSymbolByIdAsync(SymbolId symbolId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves information for a symbol based on its unique symbol name.
    /// </summary>
    Task<ApiResponse<Symbol>> GetSymbolByNameAsync(string symbolName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches for symbols that match the specified query string.
    /// </summary>
    Task<ApiResponse<IEnumerable<Symbol>>> SearchSymbolsAsync(string query, CancellationToken cancellationToken = default);
}
