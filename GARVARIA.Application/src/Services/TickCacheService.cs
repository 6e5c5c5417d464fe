using System;
using System.Collections.Generic;
using System.Linq;

namespace GARVARIA.Application.Services
{
    /// <summary>
    /// Service for caching tick data per market (500 ticks per market)
    /// </summary>
    public class TickCacheService
    {
        private const int MaxTicksPerSymbol = 500;
        private readonly Dictionary<string, TickCache> _symbolCaches = new Dictionary<string, TickCache>();
        private readonly object _lockObject = new object();

        /// <summary>
        /// Add a tick for a symbol
        /// </summary>
        public void AddTick(string symbol, double bid, double ask)
        {
            // One lock guards the dictionary and every queue, so each read sees a complete add.
            lock (_lockObject)
            {
                // Creates the cache the first time a symbol is seen. Symbol matching uses the
                // dictionary's default ordinal comparison, so it is case-sensitive.
                if (!_symbolCaches.TryGetValue(symbol, out TickCache cache))
                {
                    cache = new TickCache { Symbol = symbol };
                    _symbolCaches[symbol] = cache;
                }

                var tick = new TickData
                {
                    Time = DateTime.Now,
                    Bid = bid,
                    Ask = ask
                };

                cache.Ticks.Enqueue(tick);
                cache.LastUpdated = DateTime.Now;

                // Remove oldest ticks if we exceed the limit
                while (cache.Ticks.Count > MaxTicksPerSymbol)
                {
                    // The bound keeps memory per symbol fixed at 500 ticks. At most one tick is
                    // dropped per call, because only one is added.
                    cache.Ticks.Dequeue();
                }
            }
        }

        /// <summary>
        /// Get all cached ticks for a symbol
        /// </summary>
        public List<TickData> GetTicks(string symbol)
        {
            lock (_lockObject)
            {
                if (_symbolCaches.TryGetValue(symbol, out TickCache cache))
                {
                    // Returns a copy made under the lock, so callers can iterate it while other
                    // threads add ticks.
                    return cache.Ticks.ToList();
                }
                return new List<TickData>();
            }
        }

        /// <summary>
        /// Get tick count for a symbol
        /// </summary>
        public int GetTickCount(string symbol)
        {
            lock (_lockObject)
            {
                if (_symbolCaches.TryGetValue(symbol, out TickCache cache))
                {
                    return cache.Ticks.Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// Clear ticks for a specific symbol
        /// </summary>
        public void ClearSymbol(string symbol)
        {
            lock (_lockObject)
            {
                if (_symbolCaches.TryGetValue(symbol, out TickCache cache))
                {
                    // The queue is emptied but the symbol stays registered. GetCachedSymbols still
                    // lists it, and its statistics count is 0.
                    cache.Ticks.Clear();
                }
            }
        }

        /// <summary>
        /// Clear all cached ticks for all symbols
        /// </summary>
        public void ClearAll()
        {
            lock (_lockObject)
            {
                // Removes the symbols themselves, not just their ticks.
                _symbolCaches.Clear();
            }
        }

        /// <summary>
        /// Get all cached symbols
        /// </summary>
        public List<string> GetCachedSymbols()
        {
            lock (_lockObject)
            {
                return _symbolCaches.Keys.ToList();
            }
        }

        /// <summary>
        /// Get cache statistics
        /// </summary>
        public Dictionary<string, int> GetCacheStatistics()
        {
            lock (_lockObject)
            {
                // Each count is read under the lock, so the copy is a single consistent snapshot.
                // Changes made after it returns do not show up in it.
                return _symbolCaches.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Ticks.Count);
            }
        }

        /// <summary>
        /// Get last N ticks for a symbol
        /// </summary>
        public List<TickData> GetLastNTicks(string symbol, int count)
        {
            lock (_lockObject)
            {
                if (_symbolCaches.TryGetValue(symbol, out TickCache cache))
                {
                    // Returns the newest ticks in arrival order, oldest first. If count is greater
                    // than the number held, every tick is returned.
                    return cache.Ticks.TakeLast(count).ToList();
                }
                return new List<TickData>();
            }
        }

        /// <summary>
        /// Get the latest tick for a symbol
        /// </summary>
        public TickData? GetLatestTick(string symbol)
        {
            lock (_lockObject)
            {
                // A symbol can exist with an empty queue after ClearSymbol. The count check keeps
                // Last() from throwing in that case.
                if (_symbolCaches.TryGetValue(symbol, out TickCache cache) && cache.Ticks.Count > 0)
                {
                    // Queue order is arrival order, so the last element is the newest tick.
                    return cache.Ticks.Last();
                }
                return null;
            }
        }

        /// <summary>
        /// Tick data structure
        /// </summary>
        public class TickData
        {
            public DateTime Time { get; set; }
            public double Bid { get; set; }
            public double Ask { get; set; }
        }

        /// <summary>
        /// Tick cache for a symbol
        /// </summary>
        private class TickCache
        {
            public string Symbol { get; set; } = string.Empty;
            public Queue<TickData> Ticks { get; set; } = new Queue<TickData>();
            public DateTime LastUpdated { get; set; }
        }
    }
}
