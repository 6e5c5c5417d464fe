using System.Collections.Generic;

using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// Defines a repository for managing and accessing position data within a trading system.
/// </summary>
/// <remarks>The IPositionRepository interface provides methods for performing CRUD operations on position
/// entities, as well as querying positions by account or symbol. Implementations may store position data in memory, a
/// database, or another persistent backend. This interface is typically used to abstract data access logic from
/// business logic, supporting unit testing and flexible storage options.</remarks>
public interface IPositionRepository
{
    /// <summary>
    /// Gets total number of positions in the repository.
    /// </summary>
    int Count { get; }
    /// <summary>
    /// Adds a new position to the repository.
    /// </summary>
    void Add(Position position);

    /// <summary>
    /// Updates an existing position in the repository.
    /// </summary>
    void Update(Position position);

    /// <summary>
    /// Adds or replaces a position in the repository.
    /// </summary>
    void AddOrUpdate(Position position);

    /// <summary>
    /// Removes a position by id.
    /// </summary>
    bool Remove(TicketId positionId);

    /// <summary>
    /// Gets a position by id. Returns null if not found.
    /// </summary>
    Position? Get(TicketId positionId);

    /// <summary>
    /// Gets all positions.
    /// </summary>
    IEnumerable<Position> GetAll();

    /// <summary>
    /// Gets positions by account id.
    /// </summary>
    IEnumerable<Position> GetByAccountId(AccountId accountId);

    /// <summary>
    /// Gets positions by symbol id.
    /// </summary>
    IEnumerable<Position> GetBySymbolId(SymbolId symbolId);

    /// <summary>
    /// Gets true if position with id exists.
    /// </summary>
    bool Exists(TicketId positionId);
    /// <summary>
    /// Clears all positions from the repository.
    /// </summary>
    void Clear();
}
