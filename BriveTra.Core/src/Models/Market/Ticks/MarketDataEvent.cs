/*
 * Wraps a list of tick quotes with an event type. Value starts empty rather than null.
 */
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Ticks;

public class MarketDataEvent
{
    public EnEventType EventType { get; set; }

    public List<MarketTickQuote> Value { get; set; } = new();
}
