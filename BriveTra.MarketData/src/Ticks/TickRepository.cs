using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Repository for storing and managing tick data.
    /// </summary>
    public sealed class TickRepository : ITickRepository
    {
        /// <summary>
        /// Holds one entry per symbol. Each write replaces the previous tick whatever its
        /// timestamp, so the last tick written wins.
        /// </summary>
        private readonly ConcurrentDictionary<SymbolId, MarketTickQuote> _ticks;
        private readonly object _lockObject = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="TickRepository"/> class.
        /// </summary>
        public TickRepository()
        {
            _ticks = new ConcurrentDictionary<SymbolId, MarketTickQuote>();
        }

        /// <summary>
        /// Gets the number of ticks currently stored in the repository.
        /// </summary>
        public int Count => _ticks.Count;

        /// <summary>
        /// Adds a new tick or updates an existing one.
        /// </summary>
        /// <param name="tick">The tick to add or update. Must not be null.</param>
        public void AddOrUpdate(MarketTickQuote tick)
        {
            if (tick == null)
            {
                throw new ArgumentNullException(nameof(tick));
            }

            // Stores the instance passed in. The update delegate ignores the old value.
            _ = _ticks.AddOrUpdate(tick.SymbolId, tick, (key, oldValue) => tick);
        }

        /// <summary>
        /// Adds or updates multiple ticks in a batch operation.
        /// </summary>
        /// <param name="ticks">The collection of ticks to add or update. Must not be null.</param>
        public void AddOrUpdateRange(IEnumerable<MarketTickQuote> ticks)
        {
            if (ticks == null)
            {
                throw new ArgumentNullException(nameof(ticks));
            }

            // A null element makes AddOrUpdate throw partway through. Ticks stored before it
            // remain stored.
            foreach (MarketTickQuote tick in ticks)
            {
                AddOrUpdate(tick);
            }
        }

        /// <summary>
        /// Gets the latest tick for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to retrieve the tick for.</param>
        /// <returns>
        /// The latest <see cref="MarketTickQuote"/> for the specified symbol, 
        /// or null if no tick exists for the symbol.
        /// </returns>
        public MarketTickQuote Get(SymbolId symbolId)
        {
            // When the symbol is absent, tick keeps its default value of null, which is returned.
            _ = _ticks.TryGetValue(symbolId, out MarketTickQuote tick);
            return tick;
        }

        /// <summary>
        /// Gets all latest ticks stored in the repository.
        /// </summary>
        /// <returns>A collection of the latest <see cref="MarketTickQuote"/> objects for all symbols.</returns>
        public IEnumerable<MarketTickQuote> GetAll()
        {
            // Returns a copy, so callers can enumerate it while other threads write. Later changes
            // are not reflected, and the order is not defined.
            return _ticks.Values.ToList();
        }

        /// <summary>
        /// Checks if a tick exists for the specified symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to check.</param>
        /// <returns>True if a tick exists for the symbol, false otherwise.</returns>
        public bool Exists(SymbolId symbolId)
        {
            return _ticks.ContainsKey(symbolId);
        }

        /// <summary>
        /// Removes the tick for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier whose tick should be removed.</param>
        /// <returns>True if the tick was removed, false if it didn't exist.</returns>
        public bool Remove(SymbolId symbolId)
        {
            return _ticks.TryRemove(symbolId, out MarketTickQuote _);
        }

        /// <summary>
        /// Clears all ticks from the repository.
        /// </summary>
        public void Clear()
        {
            _ticks.Clear();
        }
    }
}
