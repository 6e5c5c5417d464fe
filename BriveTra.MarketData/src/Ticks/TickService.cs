using System;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Singleton service for managing tick data and events.
    /// </summary>
    public sealed class TickService : ITickService
    {
        /// <summary>
        /// Lazy uses its default thread-safe mode, so the constructor runs once even if several
        /// threads ask for Instance at the same time.
        /// </summary>
        private static readonly Lazy<TickService> _instance = new(() => new TickService());
        private readonly TickEventDistributor _eventDistributor;
        private readonly object _lockObject = new();
        private readonly HashSet<SymbolId> _subscribedSymbols;
        private readonly ITickRepository _tickRepository;
        private readonly TickUpdateHandler _updateHandler;

        private TickService()
        {
            _tickRepository = new TickRepository();
            SymbolRepository symbolRepository = SymbolRepository.Instance;
            _eventDistributor = new TickEventDistributor();
            // The handler shares this repository and distributor, so ticks it processes are
            // visible through GetLatestTick and the events of this service.
            _updateHandler = new TickUpdateHandler(_tickRepository, symbolRepository, _eventDistributor);
            // This set is only accessed under _lockObject.
            _subscribedSymbols = [];
        }

        /// <summary>
        /// Gets the singleton instance of the <see cref="TickService"/>.
        /// </summary>
        public static TickService Instance => _instance.Value;

        /// <summary>
        /// Occurs when a new tick is received for any subscribed symbol.
        /// </summary>
        public event EventHandler<MarketTickQuote> TickReceived
        {
            // Handlers added here receive every distributed tick, whether or not its symbol is
            // subscribed. Clear does not remove them.
            add => _eventDistributor.TickReceived += value;
            remove => _eventDistributor.TickReceived -= value;
        }

        /// <summary>
        /// Gets the latest tick for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier.</param>
        /// <returns>The latest tick for the specified symbol, or null if no tick is available.</returns>
        public MarketTickQuote GetLatestTick(SymbolId symbolId)
        {
            return _tickRepository.Get(symbolId);
        }

        /// <summary>
        /// Gets all latest ticks for subscribed symbols.
        /// </summary>
        /// <returns>A collection of the latest <see cref="MarketTickQuote"/> objects for all subscribed symbols.</returns>
        public IEnumerable<MarketTickQuote> GetAllLatestTicks()
        {
            // Returns every stored tick, including ticks for symbols not in the subscribed set.
            return _tickRepository.GetAll();
        }

        /// <summary>
        /// Subscribes to ticks for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to subscribe to.</param>
        public void SubscribeToSymbol(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                // Adding a symbol that is already present leaves the set unchanged, but the
                // request event below is still raised on every call.
                _ = _subscribedSymbols.Add(symbolId);
            }

            // Raised after the lock is released, so a slow handler does not block other threads
            // calling IsSubscribed or SubscribeToSymbol.
            SymbolSubscriptionRequested?.Invoke(this, symbolId);
        }

        /// <summary>
        /// Unsubscribes from ticks for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to unsubscribe from.</param>
        public void UnsubscribeFromSymbol(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                _ = _subscribedSymbols.Remove(symbolId);
                // Also drops the symbol handlers registered on the distributor. Incoming ticks are
                // not checked against this set, so ticks for this symbol are still stored and
                // raised through TickReceived.
                _eventDistributor.UnsubscribeAll(symbolId);
            }
        }

        /// <summary>
        /// Occurs when a symbol subscription is requested.
        /// </summary>
        public event EventHandler<SymbolId> SymbolSubscriptionRequested;

        /// <summary>
        /// Checks if a symbol is currently subscribed.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to check.</param>
        /// <returns>True if the symbol is subscribed, false otherwise.</returns>
        public bool IsSubscribed(SymbolId symbolId)
        {
            lock (_lockObject)
            {
                return _subscribedSymbols.Contains(symbolId);
            }
        }

        /// <summary>
        /// Processes a tick received from an external source.
        /// </summary>
        /// <param name="tick">The tick received from an external source.</param>
        public void ProcessIncomingTick(MarketTickQuote tick)
        {
            if (tick == null)
            {
                // A null tick is ignored here; the update handler would throw on it.
                return;
            }

            _updateHandler.ProcessTick(tick);
        }

        /// <summary>
        /// Processes multiple ticks received from an external source.
        /// </summary>
        /// <param name="ticks">The collection of ticks received from an external source.</param>
        public void ProcessIncomingTicks(IEnumerable<MarketTickQuote> ticks)
        {
            // Any enumerates the sequence, and ProcessTicks enumerates it again, so the sequence
            // must support being read twice.
            if (ticks == null || !ticks.Any())
            {
                return;
            }

            _updateHandler.ProcessTicks(ticks);
        }

        /// <summary>
        /// Clears all stored ticks and subscriptions.
        /// </summary>
        public void Clear()
        {
            lock (_lockObject)
            {
                _tickRepository.Clear();
                _subscribedSymbols.Clear();
                _eventDistributor.ClearAllSubscriptions();
            }
        }

        /// <summary>
        /// Gets the number of ticks currently stored.
        /// </summary>
        /// <returns>The number of ticks currently stored in the service.</returns>
        public int GetTickCount()
        {
            return _tickRepository.Count;
        }

        /// <summary>
        /// Gets the tick repository (for advanced scenarios).
        /// </summary>
        /// <returns>The <see cref="ITickRepository"/> instance used by this service.</returns>
        public ITickRepository GetRepository()
        {
            // Writes made through this repository skip validation and are not distributed.
            return _tickRepository;
        }

        /// <summary>
        /// Gets the event distributor (for advanced scenarios).
        /// </summary>
        /// <returns>The <see cref="TickEventDistributor"/> instance used by this service.</returns>
        public TickEventDistributor GetEventDistributor()
        {
            return _eventDistributor;
        }
    }
}
