using System;
using System.Collections.Generic;

using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Market;

/// <summary>
/// Provides methods and events for receiving and accessing real-time tick data from the server.
/// </summary>
public interface ITickService
{
    /// <summary>
    /// Occurs when a new tick quote is received for a subscribed symbol.
    /// </summary>
    public event EventHandler<MarketTickQuote> TickReceived;

    /// <summary>
    /// Gets the latest tick that ticket related to symbol id.
    /// </summary>
    MarketTickQuote GetLatestTick(SymbolId symbolId);

    /// <summary>
    /// Gets all latest ticks for all subscribed symbols.
    /// </summary>
    IEnumerable<MarketTickQuote> GetAllLatestTicks();

    /// <summary>
    /// Subscribes to tick quotes for the specified symbol.
    /// </summary>
    void SubscribeToSymbol(SymbolId symbolId);

    /// <summary>
    /// Unsubscribes from tick quotes for the specified symbol.
    /// </summary>
    void UnsubscribeFromSymbol(SymbolId symbolId);
}
