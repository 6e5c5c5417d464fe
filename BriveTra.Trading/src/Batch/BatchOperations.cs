using System;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Interfaces.Repositories;

namespace BriveTra.Trading.Batch
{
    /// <summary>
    /// Provides batch operations on positions.
    /// 20260424: Converted from static class to sealed class with instance methods.
    ///   All Read/aggregate methods delegate to IPositionRepository.
    /// </summary>
    public sealed class BatchOperations
    {
        /// <summary>
        /// Orders oldest first by the position's DateTime. Positions with equal DateTime keep no
        /// guaranteed relative order, because List.Sort is not stable.
        /// </summary>
        private static readonly Comparison<Position> CompareByDateTime = (left, right) =>
            left.DateTime.CompareTo(right.DateTime);

        /// <summary>
        /// Every query below reads a fresh GetByAccountId result, so two calls can see different
        /// positions if the store changes between them.
        /// </summary>
        private readonly IPositionRepository _positionRepository;

        public BatchOperations(IPositionRepository positionRepository)
        {
            // Fails at construction on a null repository, so no method has to check for it later.
            _positionRepository = positionRepository ?? throw new ArgumentNullException(nameof(positionRepository));
        }

        /// <summary>
        /// Gets positions by symbol.
        /// 20260424: Delegates to IPositionRepository.
        /// </summary>
        public IEnumerable<Position> GetPositionsBySymbol(AccountId accountId, SymbolId symbolId)
        {
            // The result is materialised into a list, so a caller may remove positions from the
            // repository while iterating it.
            var positions = new List<Position>();
            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                if (position.SymbolId == symbolId)
                    positions.Add(position);
            }
            return positions;
        }

        /// <summary>
        /// Gets positions by side.
        /// 20260424: Delegates to IPositionRepository.
        /// </summary>
        public IEnumerable<Position> GetPositionsBySide(AccountId accountId, EnSideType side)
        {
            var positions = new List<Position>();
            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                if (position.Side == side)
                    positions.Add(position);
            }
            return positions;
        }

        /// <summary>
        /// Gets profitable positions.
        /// 20260424: Delegates to IPositionRepository.
        /// </summary>
        public IEnumerable<Position> GetProfitablePositions(AccountId accountId)
        {
            var positions = new List<Position>();
            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                // A ProfitLoss of exactly zero matches neither this filter nor the losing one.
                if (position.ProfitLoss > 0)
                    positions.Add(position);
            }
            return positions;
        }

        /// <summary>
        /// Gets losing positions.
        /// 20260424: Delegates to IPositionRepository.
        /// </summary>
        public IEnumerable<Position> GetLosingPositions(AccountId accountId)
        {
            var positions = new List<Position>();
            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                if (position.ProfitLoss < 0)
                    positions.Add(position);
            }
            return positions;
        }

        /// <summary>
        /// Gets hedged position pairs.
        /// 20260424: Delegates to IPositionRepository.
        /// A single pass partitions buys/sells, sorts each list once
        /// (O(n log n)), and pairs by index (positional pairing by sorted DateTime, ignoring the
        /// duration window in the temporal mode).
        /// </summary>
        public IEnumerable<(Position BuyPosition, Position SellPosition)> GetHedgedPositionPairs(
            AccountId accountId,
            SymbolId symbolId)
        {
            // Only Buy and Sell sides are collected. A position of any other side on the symbol is
            // skipped.
            var buyPositions = new List<Position>();
            var sellPositions = new List<Position>();

            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                if (position.SymbolId != symbolId)
                    continue;
                if (position.Side == EnSideType.Buy)
                    buyPositions.Add(position);
                else if (position.Side == EnSideType.Sell)
                    sellPositions.Add(position);
            }

            // Pairing relies on both lists sharing one order. The i-th oldest buy is matched with
            // the i-th oldest sell.
            buyPositions.Sort(CompareByDateTime);
            sellPositions.Sort(CompareByDateTime);

            var pairs = new List<(Position BuyPosition, Position SellPosition)>();
            // Surplus positions on the longer side stay unpaired. For example, 3 buys and 1 sell
            // give a single pair: the oldest buy with the sell.
            var pairCount = Math.Min(buyPositions.Count, sellPositions.Count);
            for (var index = 0; index < pairCount; index++)
                pairs.Add((buyPositions[index], sellPositions[index]));

            return pairs;
        }

        /// <summary>
        /// Calculates total exposure.
        /// 20260424: Delegates to IPositionRepository.
        /// </summary>
        public double CalculateTotalExposure(AccountId accountId, SymbolId symbolId)
        {
            double buyVolume = 0.0;
            double sellVolume = 0.0;
            foreach (var p in _positionRepository.GetByAccountId(accountId))
            {
                if (p.SymbolId == symbolId)
                {
                    if (p.Side == EnSideType.Buy)  buyVolume  += p.Amount;
                    else if (p.Side == EnSideType.Sell) sellVolume += p.Amount;
                }
            }
            // Net exposure ignores direction. For example, buys of 5.0 and sells of 2.0 give 3.0,
            // and buys of 2.0 and sells of 5.0 also give 3.0. An empty account or unknown symbol
            // gives 0.
            return Math.Abs(buyVolume - sellVolume);
        }

        /// <summary>
        /// 20260504: Hedged volume decomposition. Returns the total Buy and
        /// Sell volumes for an (account, symbol) pair without the netting
        /// done by <see cref="CalculateTotalExposure"/>.
        /// </summary>
        public (double BuyVolume, double SellVolume) GetVolumesBySide(AccountId accountId, SymbolId symbolId)
        {
            // With the same buys of 5.0 and sells of 2.0, this returns (5.0, 2.0). Subtracting the
            // two and taking the absolute value reproduces CalculateTotalExposure.
            double buy = 0.0;
            double sell = 0.0;
            foreach (var p in _positionRepository.GetByAccountId(accountId))
            {
                if (p.SymbolId != symbolId) continue;
                if (p.Side == EnSideType.Buy) buy += p.Amount;
                else if (p.Side == EnSideType.Sell) sell += p.Amount;
            }
            return (buy, sell);
        }

        /// <summary>
        /// Performs bulk operations on positions.
        /// 20260424: Groups positions by symbol using IPositionRepository snapshot.
        /// Builds groupings directly from the grouped dict, without a second pass over the
        /// original list.
        /// </summary>
        public IEnumerable<IGrouping<SymbolId, Position>> GroupPositionsBySymbol(AccountId accountId)
        {
            // Groups directly into a dictionary; skips the LINQ GroupBy indirection.
            var grouped = new Dictionary<SymbolId, List<Position>>();
            foreach (var position in _positionRepository.GetByAccountId(accountId))
            {
                // The first position seen for a symbol creates its bucket. Groups and their
                // members come out in enumeration order of the dictionary and the snapshot.
                if (!grouped.TryGetValue(position.SymbolId, out var bucket))
                {
                    bucket = new List<Position>();
                    grouped[position.SymbolId] = bucket;
                }
                bucket.Add(position);
            }

            // The groupings are built eagerly, so later repository changes do not alter a returned
            // group.
            var groupings = new List<IGrouping<SymbolId, Position>>(grouped.Count);
            foreach (var kv in grouped)
                groupings.Add(new PositionGrouping(kv.Key, kv.Value));
            return groupings;
        }

        /// <summary>
        /// A minimal IGrouping over an already-filled list. It enumerates the list it was given
        /// without copying it.
        /// </summary>
        private sealed class PositionGrouping : IGrouping<SymbolId, Position>
        {
            private readonly IEnumerable<Position> _positions;

            public PositionGrouping(SymbolId key, IEnumerable<Position> positions)
            {
                Key = key;
                _positions = positions;
            }

            public SymbolId Key { get; }

            public IEnumerator<Position> GetEnumerator()
            {
                return _positions.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
