using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Distributes tick events to subscribers.
    /// </summary>
    public sealed class TickEventDistributor
    {
        private readonly FileLogger _logger;
        private readonly object _lockObject = new();
        /// <summary>
        /// Each handler list is a plain List, so every read or change of one happens under
        /// _lockObject. The dictionary itself is concurrent, so looking up a symbol needs no lock.
        /// </summary>
        private readonly ConcurrentDictionary<SymbolId, List<EventHandler<MarketTickQuote>>> _symbolSubscribers;

        /// <summary>
        /// Initializes a new instance of the <see cref="TickEventDistributor"/> class.
        /// </summary>
        public TickEventDistributor()
        {
            _symbolSubscribers = new ConcurrentDictionary<SymbolId, List<EventHandler<MarketTickQuote>>>();
            _logger = LogManager.Instance.GetLogger(nameof(TickEventDistributor));
        }

        /// <summary>
        /// Occurs when a new tick is received for any subscribed symbol.
        /// </summary>
        public event EventHandler<MarketTickQuote> TickReceived;

        /// <summary>
        /// Distributes a tick to all global subscribers.
        /// </summary>
        /// <param name="tick">The tick to distribute. Must not be null.</param>
        public void Distribute(MarketTickQuote tick)
        {
            // A null tick is ignored here, whereas TickUpdateHandler.ProcessTick throws on null.
            if (tick == null)
            {
                return;
            }

            // Notify global subscribers
            TickReceived?.Invoke(this, tick);

            // Notify symbol-specific subscribers
            if (_symbolSubscribers.TryGetValue(tick.SymbolId, out List<EventHandler<MarketTickQuote>> subscribers))
            {
                // Global TickReceived handlers have already run at this point. An exception from
                // one of them is not caught and ends the call before any symbol handler runs.
                EventHandler<MarketTickQuote>[] subscribersCopy;
                lock (_lockObject)
                {
                    // The list is copied under the lock and the handlers run outside it. A handler
                    // can then subscribe or unsubscribe during the loop without changing the array
                    // being iterated.
                    subscribersCopy = subscribers.ToArray();
                }

                foreach (EventHandler<MarketTickQuote> handler in subscribersCopy)
                {
                    try
                    {
                        handler?.Invoke(this, tick);
                    }
                    catch (Exception ex)
                    {
                        // A failing symbol handler is logged, and the remaining handlers still
                        // receive the tick.
                        _logger.Error($"Error invoking tick subscriber for symbol: {tick.SymbolId}.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to ticks for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to subscribe to.</param>
        /// <param name="handler">The event handler to invoke when a tick is received.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="handler"/> is null.</exception>
        public void SubscribeToSymbol(SymbolId symbolId, EventHandler<MarketTickQuote> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (_lockObject)
            {
                List<EventHandler<MarketTickQuote>> subscribers = _symbolSubscribers.GetOrAdd(symbolId,
                 _ => []);

                // A delegate is stored once per symbol, so subscribing it twice still needs only
                // one unsubscribe.
                if (!subscribers.Contains(handler))
                {
                    subscribers.Add(handler);
                    _logger.Debug($"Subscribed to tick symbol: {symbolId}.");
                }
            }
        }

        /// <summary>
        /// Unsubscribes from ticks for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to unsubscribe from.</param>
        /// <param name="handler">The event handler to remove.</param>
        public void UnsubscribeFromSymbol(SymbolId symbolId, EventHandler<MarketTickQuote> handler)
        {
            if (handler == null)
            {
                return;
            }

            if (_symbolSubscribers.TryGetValue(symbolId, out List<EventHandler<MarketTickQuote>> subscribers))
            {
                lock (_lockObject)
                {
                    // Removing the last handler leaves an empty list under the symbol. The message
                    // is logged even when the handler was not in the list.
                    subscribers.Remove(handler);
                    _logger.Debug($"Unsubscribed from tick symbol: {symbolId}.");
                }
            }
        }

        /// <summary>
        /// Unsubscribes all handlers for a specific symbol.
        /// </summary>
        /// <param name="symbolId">The symbol identifier to unsubscribe from.</param>
        public void UnsubscribeAll(SymbolId symbolId)
        {
            // This drops every handler for the symbol at once. Global TickReceived handlers are
            // not affected.
            _symbolSubscribers.TryRemove(symbolId, out List<EventHandler<MarketTickQuote>> _);
            _logger.Debug($"Unsubscribed all handlers from tick symbol: {symbolId}.");
        }

        /// <summary>
        /// Clears all symbol subscriptions.
        /// </summary>
        public void ClearAllSubscriptions()
        {
            lock (_lockObject)
            {
                // Only symbol handlers are cleared. TickReceived handlers stay attached.
                _symbolSubscribers.Clear();
            }

            _logger.Debug("Cleared all tick subscriptions.");
        }
    }
}
