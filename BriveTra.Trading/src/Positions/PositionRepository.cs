using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Thread-safe in-memory repository for positions
/// </summary>
public sealed class PositionRepository : IPositionRepository
{
    private readonly ConcurrentDictionary<TicketId, Position> _positions;

    public PositionRepository()
    {
        _positions = new ConcurrentDictionary<TicketId, Position>();
    }

    /// <summary>
    /// Gets the total number of positions (for diagnostics)
    /// </summary>
    public int Count => _positions.Count;

    /// <summary>
    /// Adds a position if it is not already present
    /// </summary>
    public void Add(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // TryAdd keeps the first instance for a ticket and silently ignores later ones; use
        // AddOrUpdate when the newer copy must win.
        _positions.TryAdd(position.Id, position);
    }

    /// <summary>
    /// Updates an existing position
    /// </summary>
    public void Update(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Despite the name this also inserts when the ticket is absent, so it behaves the same as
        // AddOrUpdate below.
        _positions.AddOrUpdate(position.Id, position, (key, existingValue) => position);
    }
    /// <summary>
    /// Updates or create a position
    /// </summary>
    public void AddOrUpdate(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        _positions[position.Id] = position;
    }

    /// <summary>
    /// Removes a position by ID
    /// </summary>
    public bool Remove(TicketId positionId)
    {
        // Returns false when the ticket was not cached, which callers use to decide whether a
        // close notification is raised.
        return _positions.TryRemove(positionId, out var _);
    }

    /// <summary>
    /// Gets a position by ID
    /// </summary>
    public Position? Get(TicketId positionId)
    {
        _positions.TryGetValue(positionId, out var position);
        return position;
    }

    /// <summary>
    /// Gets all positions
    /// </summary>
    public IEnumerable<Position> GetAll()
    {
        // Returns the live values view rather than a copy, so callers see positions added or
        // removed while they enumerate.
        return _positions.Values;
    }

    /// <summary>
    /// Gets all positions for a specific account
    /// </summary>
    public IEnumerable<Position> GetByAccountId(AccountId accountId)
    {
        // Copies matches into a new list so the result is a snapshot that later cache changes do
        // not alter.
        var positions = new List<Position>();
        foreach (var kvp in _positions.Values)
        {
            if (kvp.AccountId.Equals(accountId))
            {
                positions.Add(kvp);
            }
        }
        return positions;
    }

    /// <summary>
    /// Gets all positions for a specific symbol
    /// </summary>
    public IEnumerable<Position> GetBySymbolId(SymbolId symbolId)
    {
        var positions = new List<Position>();
        foreach (var kvp in _positions.Values)
        {
            if (kvp.SymbolId == symbolId)
            {
                positions.Add(kvp);
            }
        }
        return positions;
    }

    /// <summary>
    /// Checks if a position exists
    /// </summary>
    public bool Exists(TicketId positionId)
    {
        return _positions.ContainsKey(positionId);
    }

    /// <summary>
    /// Clears all positions
    /// </summary>
    public void Clear()
    {
        _positions.Clear();
    }
}
