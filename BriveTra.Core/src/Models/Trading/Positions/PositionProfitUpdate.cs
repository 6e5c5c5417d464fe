/*
 * Reports profit figures for a batch of positions that all belong to one symbol.
 */
#nullable disable
using System;
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Positions;

namespace BriveTra.Core.Models.Trading.Positions
{
    public sealed class PositionProfitValue
    {
        public double Profit { get; set; }
        public double Value { get; set; }

        public TicketId PositionId { get; set; }
    }

    public sealed class PositionProfitUpdate
    {
        public SymbolId SymbolId { get; set; }
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate the list without a null check
        /// unless null is assigned.
        /// </summary>
        public IReadOnlyList<PositionProfitValue> Positions { get; set; } = Array.Empty<PositionProfitValue>();
    }
}
