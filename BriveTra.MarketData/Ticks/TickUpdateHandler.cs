/*
 * Takes raw ticks and drops those that fail basic sanity checks. Each accepted tick is stored as
 * its symbol's latest quote, its prices are copied onto the matching symbol record, and it is
 * handed to the distributor. Because of that order, a subscriber reading the repository or the
 * symbol record already sees the new values.
 */
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Ticks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTra.MarketData.Ticks
{
    /// <summary>
    /// Handles incoming tick updates and validation
    /// </summary>
    public sealed class TickUpdateHandler
    {
        private readonly ITickRepository _tickRepository;
        private readonly ISymbolRepository _symbolRepository;
        private readonly TickEventDistributor _eventDistributor;

        public TickUpdateHandler(ITickRepository tickRepository, ISymbolRepository symbolRepository, TickEventDistributor eventDistributor)
        {
            _tickRepository = tickRepository ?? throw new ArgumentNullException(nameof(tickRepository));
            _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
            _eventDistributor = eventDistributor ?? throw new ArgumentNullException(nameof(eventDistributor));
        }

        /// <summary>
        /// Processes a single incoming tick
        /// </summary>
        public void ProcessTick(MarketTickQuote tick)
        {
            if (tick == null)
                throw new ArgumentNullException(nameof(tick));

            // Invalid ticks are dropped silently; only a null tick throws.
            if (!ValidateTick(tick))
                return;

            _tickRepository.AddOrUpdate(tick);

            // Update symbol with latest price info
            UpdateSymbolPrices(tick);

            // Distribute to subscribers
            _eventDistributor.Distribute(tick);
        }

        /// <summary>
        /// Processes multiple incoming ticks
        /// </summary>
        public void ProcessTicks(IEnumerable<MarketTickQuote> ticks)
        {
            if (ticks == null)
                throw new ArgumentNullException(nameof(ticks));

            // Null elements fail ValidateTick and are filtered out instead of throwing, and the
            // list is built once so the source is enumerated a single time.
            var validTicks = ticks.Where(ValidateTick).ToList();
            if (!validTicks.Any())
                return;

            // The whole batch is stored before any tick is distributed. With two ticks for one
            // symbol in a batch, the repository ends up holding the second, yet subscribers still
            // get both in order.
            _tickRepository.AddOrUpdateRange(validTicks);

            // Update symbols and distribute each tick
            foreach (var tick in validTicks)
            {
                UpdateSymbolPrices(tick);
                _eventDistributor.Distribute(tick);
            }
        }

        /// <summary>
        /// Updates symbol prices from tick data
        /// </summary>
        private void UpdateSymbolPrices(MarketTickQuote tick)
        {
            var symbol = _symbolRepository.Get(tick.SymbolId);
            // A symbol missing from the symbol repository only skips this update; the tick is
            // already stored and is still distributed.
            if (symbol == null)
                return;

            symbol.Bid = tick.Bid;
            symbol.Ask = tick.Ask;
            // A missing High or Low is written as 0, e.g. High null gives symbol.High 0.
            symbol.High = (double)(tick.High ?? 0);
            symbol.Low = (double)(tick.Low ?? 0);
            symbol.LastQuoteTime = tick.Timestamp;

            _symbolRepository.Update(symbol);
        }

        /// <summary>
        /// Validates a tick for basic sanity checks
        /// </summary>
        private static bool ValidateTick(MarketTickQuote tick)
        {
            if (tick == null)
                return false;

            if (!tick.SymbolId.IsValid)
                return false;

            if (string.IsNullOrWhiteSpace(tick.SymbolName))
                return false;

            if (tick.Bid <= 0 || tick.Ask <= 0)
                return false;

            // Equal bid and ask pass, e.g. 1.1 and 1.1; bid 1.1 with ask 1.0998 is rejected.
            if (tick.Ask < tick.Bid)
                return false;

            return true;
        }
    }
}
