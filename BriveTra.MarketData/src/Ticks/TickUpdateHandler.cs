using System;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Handles tick updates and coordinates repository updates with event distribution.
    /// </summary>
    public sealed class TickUpdateHandler
    {
        private readonly TickEventDistributor _eventDistributor;
        private readonly ISymbolRepository _symbolRepository;
        private readonly ITickRepository _tickRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="TickUpdateHandler"/> class.
        /// </summary>
        /// <param name="tickRepository">The tick repository to use for storing ticks.</param>
        /// <param name="symbolRepository">The symbol repository to update with tick prices.</param>
        /// <param name="eventDistributor">The event distributor to use for notifying subscribers.</param>
        /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
        public TickUpdateHandler(ITickRepository tickRepository, ISymbolRepository symbolRepository,
         TickEventDistributor eventDistributor)
        {
            _tickRepository =
             tickRepository ?? throw new ArgumentNullException(nameof(tickRepository));
            _symbolRepository =
             symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
            _eventDistributor =
             eventDistributor ?? throw new ArgumentNullException(nameof(eventDistributor));
        }

        /// <summary>
        /// Processes a tick received from the data source.
        /// </summary>
        /// <param name="tick">The tick to process. Must not be null.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="tick"/> is null.</exception>
        public void ProcessTick(MarketTickQuote tick)
        {
            if (tick == null)
            {
                throw new ArgumentNullException(nameof(tick));
            }

            // Validate tick data
            if (!ValidateTick(tick))
            {
                // Invalid ticks are dropped without any logging. Nothing is stored, no symbol is
                // updated and nothing is raised.
                return;
            }

            // Update tick repository
            _tickRepository.AddOrUpdate(tick);

            // Update symbol repository with latest prices
            UpdateSymbolPrices(tick);

            // Distribute to subscribers
            _eventDistributor.Distribute(tick);
        }

        /// <summary>
        /// Processes multiple ticks received from the data source.
        /// </summary>
        /// <param name="ticks">The collection of ticks to process. Must not be null.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="ticks"/> is null.</exception>
        public void ProcessTicks(IEnumerable<MarketTickQuote> ticks)
        {
            if (ticks == null)
            {
                throw new ArgumentNullException(nameof(ticks));
            }

            // Null and invalid entries are filtered out instead of throwing. All valid ticks are
            // stored before any is distributed, so with two ticks for the same symbol, both are
            // raised in order but the repository already holds the second.
            List<MarketTickQuote> validTicks = [.. ticks.Where(ValidateTick)];

            // An empty batch, or one with no valid tick, changes nothing.
            if (!validTicks.Any())
            {
                return;
            }

            // Update tick repository
            _tickRepository.AddOrUpdateRange(validTicks);

            // Update symbol repository and distribute
            foreach (MarketTickQuote tick in validTicks)
            {
                UpdateSymbolPrices(tick);
                _eventDistributor.Distribute(tick);
            }
        }

        private void UpdateSymbolPrices(MarketTickQuote tick)
        {
            // Find symbol in repository
            Core.Models.Market.Symbols.Symbol symbol = _symbolRepository.Get(tick.SymbolId);
            // A tick for a symbol missing from the symbol repository is still stored and
            // distributed. Only the price update is skipped.
            if (symbol == null)
            {
                return;
            }

            // Update symbol prices
            symbol.Bid = tick.Bid;
            // Ask stays the broker Ask the market-data facade stored: the tick's Ask carries the spread.
            // A missing High or Low is written as 0, replacing the symbol's previous value.
            symbol.High = tick.High ?? 0;
            symbol.Low = tick.Low ?? 0;
            symbol.LastQuoteTime = tick.Timestamp;

            // Save updated symbol
            _symbolRepository.Update(symbol);
        }

        /// <summary>
        /// A tick passes when its SymbolId is valid, its name is not blank and at least one side is
        /// above zero. For example, Bid 0 with Ask 1.2 passes, and Bid -1 with Ask 1.2 also passes,
        /// but Bid 0 with Ask 0 fails.
        /// </summary>
        private static bool ValidateTick(MarketTickQuote tick)
        {
            // This null check lets the method serve as a Where predicate over sequences that
            // contain nulls.
            if (tick == null)
            {
                return false;
            }

            // Check required fields
            if (!tick.SymbolId.IsValid)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(tick.SymbolName))
            {
                return false;
            }

            // Check for valid prices
            return !(tick.Bid <= 0 && tick.Ask <= 0);
        }
    }
}
